/*
 * Picks line icons for buttons and tab pages by matching letter-only keys, made by Key from
 * control names and captions, against English and German keywords. For a button, Apply checks that
 * its icon may be set automatically and takes the first matching group in actions. Each tab page
 * gets the first hit of an ordered chain of Has checks, which is passed to PaletteTabPainter as
 * its default icon. Per-button State, held weakly, remembers the icon set here and re-runs Apply
 * whenever the button's text changes.
 */
namespace RENDAREN.UI.WinForms;

using System.Runtime.CompilerServices;

internal static class RendarenActionIcons
{
  /// <summary>
  /// The weak table lets each State live only as long as its button; GetValue creates it once, so
  /// the TextChanged hook is added once per button.
  /// </summary>
  private static readonly ConditionalWeakTable<RendarenButton, State> states = new();

  /// <summary>
  /// Groups are tried in order and the first match wins: "disconnect" ends with "connect" and
  /// "restart" ends with "start", yet they get Stop and Power because those groups come before
  /// Network and Play.
  /// </summary>
  private static readonly (string[] Phrases, LineIcon Icon)[] actions =
  [
    (["refresh","reload","upgrade","aktualisieren","neuladen"], LineIcon.Refresh),
    (["cancel","stop","disconnect","trennen","abbrechen","anhalten"], LineIcon.Stop),
    (["close","schließen","schliessen"], LineIcon.Close),
    (["search","find","suchen","scan","analyze","analyse","analysieren"], LineIcon.Search),
    (["save","speichern","apply","übernehmen"], LineIcon.Save),
    (["export","exportieren"], LineIcon.Export),
    (["copy","kopieren"], LineIcon.Copy),
    (["open","browse","choose","folder","öffnen","durchsuchen","wählen","import"], LineIcon.Folder),
    (["delete","remove","uninstall","löschen","entfernen","deinstallieren"], LineIcon.Delete),
    (["add","create","hinzufügen","erstellen"], LineIcon.Add),
    (["install","bundle","package","paket"], LineIcon.Package),
    (["restart"], LineIcon.Power),
    (["start","run","capture","ausführen","erfassen"], LineIcon.Play),
    (["settings","options","advanced","einstellungen","erweitert"], LineIcon.Settings),
    (["properties","details","review","eigenschaften"], LineIcon.Info),
    (["configure","configuration","config","edit","konfigurieren","bearbeiten"], LineIcon.Settings),
    (["localdumps","dump","file","datei"], LineIcon.Folder),
    (["connect","verbinden"], LineIcon.Network),
    (["disconnect","trennen"], LineIcon.Stop),
    (["benchmark","measure","validate","check","test","prüfen","messen"], LineIcon.Pulse),
    (["compare","vergleichen"], LineIcon.Pane),
    (["clear","leeren"], LineIcon.Delete),
    (["enable","reboot","restart","toggle","aktivieren","neustarten"], LineIcon.Power),
    (["disable","deaktivieren"], LineIcon.Stop),
    (["restore","revert","discard","reset","zurücksetzen","verwerfen"], LineIcon.Back),
    (["identify","clone","extend","identifizieren"], LineIcon.Monitor),
    (["arrange","anordnen"], LineIcon.Grid),
    (["back","zurück"], LineIcon.Back),
    (["help","hilfe"], LineIcon.Help),
  ];

  internal static void Apply(Control control)
  {
    if (ControlLifetime.IsEnding(control))
    {
      return;
    }

    if (control is RendarenButton button)
    {
      // State is created even for buttons skipped below, so a button whose text is filled in later
      // is still handled through the TextChanged hook.
      State state = states.GetValue(button, b => new(b));
      // An icon set from elsewhere is kept: an icon counts as one this class set only if Assigned
      // is true and it still equals Last.
      if (button.DialogResult != DialogResult.None || button.Image != null
        || button.Text.Length == 0
        || (button.Icon != LineIcon.None && (!state.Assigned || button.Icon != state.Last)))
      {
        return;
      }

      // Example: Name "btnSaveAs" becomes "saveas", which starts with "save"; the caption matches
      // only exactly or as a prefix, while the name may also match as a suffix.
      string name = Key(button.Name), caption = Key(button.Text);
      foreach ((string[] phrases, LineIcon icon) in actions)
      {
        if (phrases.Any(key => name == key || name.StartsWith(key, StringComparison.Ordinal) ||
          name.EndsWith(key, StringComparison.Ordinal) || caption == key ||
          caption.StartsWith(key, StringComparison.Ordinal)))
        {
          // Caption width plus 34 logical units for the icon, scaled to the button's DPI; a
          // fixed-size button that is too narrow gets no icon unless its FlowLayoutPanel can
          // reflow it once it auto-sizes.
          int width = TextRenderer.MeasureText(button.Text, button.Font).Width + button.LogicalToDeviceUnits(34);
          if (!button.AutoSize && button.Width < width)
          {
            if (button.Parent is not FlowLayoutPanel)
            {
              return;
            }
            
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
          }
          // Recording the icon lets the next Apply, after a text change, treat it as its own and
          // replace it.
          state.Assigned = true;
          state.Last = icon;
          button.Icon = icon;
          return;
        }
      }
    }

    if (control is TabControl tabs)
    {
      foreach (TabPage page in tabs.TabPages)
      {
        // Checks match substrings in chain order, so "updatehistory" gets Clock rather than
        // Refresh, and a page matching none gets Pane.
        string name = Key(page.Name.Length == 0 ? page.Text : page.Name);
        LineIcon icon =
          Has(name, "history", "historie", "verlauf", "events") ? LineIcon.Clock :
          Has(name, "network", "connection", "adapter", "interface", "ethernet") ? LineIcon.Network :
          Has(name, "bluetooth", "ble") ? LineIcon.Bluetooth :
          Has(name, "display", "monitor") ? LineIcon.Monitor :
          Has(name, "cpu", "processor") ? LineIcon.Chip :
          Has(name, "memory", "ram") ? LineIcon.Memory :
          Has(name, "security", "permission", "bitlocker", "recovery") ? LineIcon.Lock :
          Has(name, "update") ? LineIcon.Refresh :
          Has(name, "package", "installed", "catalog", "queue") ? LineIcon.Package :
          Has(name, "health", "smart", "diagnostic", "performance") ? LineIcon.Pulse :
          Has(name, "search", "find") ? LineIcon.Search :
          Has(name, "settings", "options", "advanced", "configuration") ? LineIcon.Settings :
          Has(name, "details", "information", "overview", "summary", "general") ? LineIcon.Info :
          Has(name, "file", "folder", "volume", "drive") ? LineIcon.Folder :
          Has(name, "log", "terminal", "output", "raw") ? LineIcon.Terminal : LineIcon.Pane;
        PaletteTabPainter.SetDefaultIcon(page, "page." + name, icon);
      }
    }
  }

  private static bool Has(string name, params string[] keys) =>
    keys.Any(key => name.Contains(key, StringComparison.Ordinal));

  private static string Key(string text)
  {
    // Keeps only letters, lowercased invariantly, so spaces, digits and "&" vanish; each listed
    // prefix and then each suffix is cut at most once, in order: "generalTabPage" loses "page",
    // then "tab", giving "general".
    string key = new([.. text.ToLowerInvariant().Where(char.IsLetter)]);
    foreach (string prefix in new[]{ "button", "btn", "tab" })
    {
      if (key.StartsWith(prefix, StringComparison.Ordinal))
      {
        key = key[prefix.Length..];
      }
    }

    foreach (string suffix in new[] { "button", "page", "tab" })
    {
      if (key.EndsWith(suffix, StringComparison.Ordinal))
      {
        key = key[..^suffix.Length];
      }
    }

    return key;
  }

  private sealed class State
  {
    internal bool Assigned;
    internal LineIcon Last;

    internal State(RendarenButton button) =>
      button.TextChanged += (_, _) => Apply(button);
  }
}
