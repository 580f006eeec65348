/*
 * Builds a fixed-size modal dialog with a caption, a text box filled with the current value, and
 * OK and Cancel buttons, then returns the edited text or null.
 */
using RENDAREN.UI.WinForms;

namespace RENDAREN.Boot;

/// <summary>Asks for one line of text; null when cancelled.</summary>
static class Prompt
{
    public static string? Show(IWin32Window owner, string title, string label, string value)
    {
        using var dlg = new RendarenDialog
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new(460, 136),
            Font = SystemFonts.MessageBoxFont,
        };

        var caption = new Label { Text = label, Location = new(16, 16), AutoSize = true };
        var input = new TextBox { Text = value, Location = new(16, 42), Width = 428 };
        var ok = new RendarenButton { Text = Strings.Prompt_Ok, DialogResult = DialogResult.OK, Location = new(240, 88), Size = new(98, 30) };
        var cancel = new RendarenButton { Text = Strings.Apply_Cancel, DialogResult = DialogResult.Cancel, Location = new(346, 88), Size = new(98, 30) };

        dlg.Controls.AddRange([caption, input, ok, cancel]);
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        // Enter and Escape map to OK and Cancel; only OK returns the text, which may be empty, and
        // closing the window any other way gives null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
    }
}
