/*
 * Saves a one-node console to a file and opens it in the application's main window with a trace
 * argument. It then checks that the trace log names the file and that the tab's embedded console
 * shows the node.
 */
using RENDAREN.MMC.Hosting;
using Xunit;

namespace RENDAREN.MMC.Tests;

public sealed class AppConsoleTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmc-app-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Points the settings store at the temporary folder, so UserSettings.Load reads from there;
    /// Dispose clears the variable.
    /// </summary>
    public AppConsoleTests() => Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(folder, "settings.json"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheAppOpensAConsoleAsATab()
    {
        string path = Path.Combine(folder, "tools.msc");
        using (var console = new MmcConsole())
        {
            console.Add(SnapInSession.Create(console, SnapInRegistry.BuiltIns[0], null), null);
            console.Save(path);
        }
        Ui.Run(() =>
        {
            using var form = new RENDAREN.App.MainForm(RENDAREN.Core.UserSettings.Load());
            // Reading Handle creates the window before the form is registered and shown.
            _ = form.Handle;
            RENDAREN.App.Program.Register(form);
            form.Show();
            // The arguments after the file are applied as the console's own command line applies them: --trace writes the trace log.
            string log = Path.Combine(Path.GetTempPath(), "RENDAREN.MMC.trace.log");
            // Deleting the log first means the assertion can only match lines written by this run.
            File.Delete(log);
            form.OpenConsole(path, "--trace");
            Application.DoEvents();
            Assert.Contains($"EmbeddedConsole.Create('{path}'", File.ReadAllText(log));
            var tabs = (TabControl)form.Controls.Find("tabs", true).Single();
            // The console form sits in the selected tab either directly or one level down, so each
            // child and its children are searched.
            var console = tabs.SelectedTab.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<RENDAREN.MMC.MainForm>().Single();
            Assert.Equal("Folder", Assert.Single(console.Console.Roots).DisplayName);
        });
    }
}
