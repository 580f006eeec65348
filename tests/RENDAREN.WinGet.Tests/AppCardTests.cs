/*
 * Checks that opening the winget tool from the main window's catalogue selects a new tab whose
 * first control is a PackageView. Each test instance points RENDAREN_SETTINGS_PATH at a settings
 * file in its own temp folder, and Dispose clears the variable and deletes that folder.
 */
using RENDAREN.Core;
using Xunit;

namespace RENDAREN.WinGet.Tests;

public sealed class AppCardTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-winget-app-" + Guid.NewGuid().ToString("N"))).FullName;

    public AppCardTests() => Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void WinGetCardOpensThePackageView() => WinGetJobsTests.Sta(() =>
    {
        using var form = new RENDAREN.App.MainForm(UserSettings.Load());
        // Reading Handle creates the window handle before the form is registered and shown.
        _ = form.Handle;
        RENDAREN.App.Program.Register(form);
        form.Show();
        form.OpenTool(ToolCatalog.All.Single(t => t.Id == "winget"));
        var tab = WinGetJobsTests.Find<TabControl>(form, "tabs").SelectedTab;
        Assert.IsType<PackageView>(tab.Controls[0]);
    });
}
