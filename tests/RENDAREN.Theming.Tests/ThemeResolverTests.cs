/*
 * Checks ThemeResolver reading theme JSON and choosing the active theme. Read keeps valid colors,
 * leaves invalid ones at the base theme's values, caps appearance values, and hands back the
 * shared fallback palette when the file cannot be parsed; LoadActive takes the theme id from the
 * settings file named by RENDAREN_SETTINGS_PATH unless RENDAREN_THEME_ID is set.
 */
using System.Drawing;
using RENDAREN.Theming;
using Xunit;

namespace RENDAREN.Theming.Tests;

public class ThemeResolverTests
{
    [Fact]
    public void Read_parses_a_theme_file_and_falls_back_on_a_broken_one()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(dir, "theme.json");
        File.WriteAllText(file, """{ "id": "t", "baseTheme": "dark", "colors": { "canvas": "#102030", "link": "nope" }, "appearance": { "cornerRadius": 99 } }""");
        var palette = ThemeResolver.Read(file);
        Assert.True(palette.IsDark);
        Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30).ToArgb(), palette.Canvas.ToArgb());
        // The unparsable link color leaves Accent at the dark base theme's value.
        Assert.Equal(ThemePalette.Dark.Accent, palette.Accent);
        // A corner radius of 99 is capped at 64.
        Assert.Equal(64, palette.CornerRadius);

        File.WriteAllText(file, "{ broken");
        // Broken JSON returns the Dark instance itself, not a copy.
        Assert.Same(ThemePalette.Dark, ThemeResolver.Read(file, darkFallback: true));
    }

    [Fact]
    public void LoadActive_takes_the_theme_named_in_settings_unless_the_environment_overrides_it()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Themes"));
        // The theme is found by its id in the Themes folder beside the settings file.
        File.WriteAllText(Path.Combine(dir, "Themes", "ocean.json"), """{ "id": "com.example.ocean", "colors": { "canvas": "#0000FF" } }""");
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{ "Theme": "com.example.ocean" }""");
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));
        try
        {
            Environment.SetEnvironmentVariable("RENDAREN_THEME_ID", null);
            // Compared through ToArgb, because a named Color and the same value built from numbers
            // are not Equal.
            Assert.Equal(Color.Blue.ToArgb(), ThemeResolver.LoadActive().Canvas.ToArgb());
            Environment.SetEnvironmentVariable("RENDAREN_THEME_ID", "Dunkel");
            // The environment id overrides the settings file and gives the Dark palette instance.
            Assert.Same(ThemePalette.Dark, ThemeResolver.LoadActive());
        }
        finally
        {
            // Both variables are process-wide, so they are cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
            Environment.SetEnvironmentVariable("RENDAREN_THEME_ID", null);
        }
    }
}
