/*
 * Builds the About dialog from the registered module names and shows a plain-text modules report
 * in a message box. The report starts with the loaded modules, or the none-text when the list is
 * empty.
 */
using RENDAREN.Core;
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;
using System.Windows.Forms;

namespace RENDAREN.App;

public partial class MainForm
{
    private void ShowAbout()
    { using var dialog = new AboutDialog(modules.Select(module => module.Descriptor.Name).ToArray(), dark); dialog.ShowDialog(this); }

    internal string ModulesReport()
    {
        var loaded = modules.Count == 0 ? Strings.Modules_None : string.Join("\n", modules.Select(m => m.Descriptor.Name));
        // Extension errors, loaded JSON themes as "Name (Id)", and theme errors follow in that
        // order. Each block is appended only when its list is non-empty and is set off by a blank
        // line.
        if (extensionErrors.Count > 0)
            loaded += "\n\n" + Strings.Modules_ExtensionErrors + "\n" + string.Join("\n", extensionErrors);
        if (jsonThemes.Count > 0)
            loaded += "\n\n" + Strings.Modules_JsonThemes + "\n" + string.Join("\n", jsonThemes.Select(theme => theme.Name + " (" + theme.Id + ")"));
        if (jsonThemeErrors.Count > 0)
            loaded += "\n\n" + Strings.Modules_ThemeErrors + "\n" + string.Join("\n", jsonThemeErrors);
        return loaded;
    }

    private void ShowModules()
        => RendarenMessageBox.Show(this, ModulesReport(), Strings.Modules_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
}
