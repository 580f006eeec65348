/*
 * Checks that searching the main window for the startup tool and clicking the startup-manager card
 * opens a StartupView in the selected tab, and that the view's first load finishes. Settings and
 * startup history are redirected to a throwaway folder for the test's duration.
 */
using RENDAREN.App;
using RENDAREN.Core;
using RENDAREN.Windows.Startup;
using Xunit;

namespace RENDAREN.Windows.Tests;

public sealed class AppCardTests
{
    [Fact]
    public void TheAppsStartupCardOpensTheStartupManager()
    {
        // The environment variables and the folder are reset only after the UI thread ends, so
        // cleanup happens whether or not the test failed.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-app-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));
        Environment.SetEnvironmentVariable("RENDAREN_STARTUP_HISTORY_PATH", Path.Combine(dir, "startup-history.json"));
        Exception? failure = null;
        // The UI runs on a dedicated STA thread. Any exception is captured and rethrown on the
        // test thread, wrapped with its full text, once cleanup is done.
        var thread = new Thread(() =>
        {
            try
            {
                using var form = new RENDAREN.App.MainForm(UserSettings.Load());
                _ = form.Handle;
                Program.Register(form);
                form.Show();
                ((TextBox)form.Controls.Find("search", true).Single()).Text = StartupTexts.ToolName;
                // Lets the typed search take effect before the cards are looked up; exactly one
                // card must carry the startup-manager tile id.
                Application.DoEvents();
                form.Controls.Find("cards", true).Single().Controls.OfType<ToolCard>().Single(card => card.ThemeTileId == "startup-manager").PerformClick();
                // The grid named startupItems sits two levels below the StartupView.
                var view = ((TabControl)form.Controls.Find("tabs", true).Single()).SelectedTab.Controls.Find("startupItems", true).Single().Parent!.Parent;
                Assert.IsType<StartupView>(view);
                // The first read lists every process's image, which takes Mono a few seconds.
                for (var wait = 0; wait < 3000 && ((StartupView)view!).IsLoading; wait++) { Application.DoEvents(); Thread.Sleep(20); }
                // The loop above waits at most 3000 × 20 ms, about a minute, and the view must
                // have finished loading by then.
                Assert.False(((StartupView)view!).IsLoading);
            }
            catch (Exception e) { failure = e; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Environment.SetEnvironmentVariable("RENDAREN_STARTUP_HISTORY_PATH", null);
        Directory.Delete(dir, true);
        if (failure is not null) throw new Exception(failure.ToString(), failure);
    }
}
