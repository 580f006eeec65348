/*
 * Round-trips UserSettings through the file named by RENDAREN_SETTINGS_PATH and checks how Load
 * recovers from bad content. The variable is shared by the whole process, so the finally block
 * clears it and deletes the folder even when an assertion fails.
 */
using RENDAREN.Core;
using Xunit;

namespace RENDAREN.Core.Tests;

public class UserSettingsTests
{
    [Fact]
    public void Save_then_load_keeps_favourites_recent_pins_and_consoles()
    {
        // A new folder under the temp path that does not exist yet; Load on the absent file gives
        // defaults with the theme System.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", path);
        try
        {
            var settings = UserSettings.Load();
            Assert.Equal("System", settings.Theme);
            settings.Favorites.Add("dhcp");
            settings.PinnedRecent.Add("events");
            settings.Recent["events"] = new DateTime(2026, 1, 2, 3, 4, 5);
            settings.CustomTools.Add(new ToolEntry("mmc:c:\\my.msc", "Mine", "administration", "", "⚙", ToolKind.ManagementConsole, "c:\\my.msc"));
            settings.Save();

            var loaded = UserSettings.Load();
            Assert.Equal(["dhcp"], loaded.Favorites);
            Assert.Equal(["events"], loaded.PinnedRecent);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), loaded.Recent["events"]);
            // A custom tool saved with the kind ManagementConsole loads back as Mmc.
            Assert.Equal(ToolKind.Mmc, Assert.Single(loaded.CustomTools).Kind);

            File.WriteAllText(path, "{ not json");
            // Unreadable JSON falls back to empty defaults instead of throwing.
            Assert.Empty(UserSettings.Load().Favorites);
            File.WriteAllText(path, "{\"Theme\":\"com.example.rendaren.json-dark\"}");
            // An unknown theme name falls back to System.
            Assert.Equal("System", UserSettings.Load().Theme);
            File.WriteAllText(path, "{\"Theme\":null,\"Favorites\":[\"dhcp\"]}");
            var withoutTheme = UserSettings.Load();
            // A null theme also falls back to System, while the favourites from the same file
            // still load.
            Assert.Equal("System", withoutTheme.Theme);
            Assert.Equal(["dhcp"], withoutTheme.Favorites);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
