/*
 * Lets the user set up a web-address link node or an ActiveX control node and exposes the result
 * as a name plus data (a normalized URL or an uppercase CLSID). In link mode, typing an address
 * suggests a name from its host. In control mode, registered controls are read from the registry
 * on a worker thread when the form loads and are then filtered by the search box. A suggested name
 * only replaces the name box until the user types their own. After every change, the OK button is
 * enabled or disabled again by checking the name together with the address or the selected
 * control.
 */
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;

using Microsoft.Win32;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

namespace RENDAREN.MMC.Forms;

/// <summary>
/// The wizards that create a <c>Web Address Link</c> node or an <c>ActiveX Control</c> node: choose the address or the registered <c>Control</c> <c>CLSID</c> the node hosts and give the node a name.
/// </summary>
internal sealed class BuiltInSnapInWizard : RendarenDialog
{
  /// <summary>
  /// The control component category; a class registered with it under <c>Implemented Categories</c> counts as a hostable control.
  /// </summary>
  private const string ControlCategory = "{40FC6ED4-2438-11CF-A3DB-080036F12502}";

  /// <summary>
  /// Fixed at construction; decides which controls are built and how ChosenData and UpdateOk read
  /// the result.
  /// </summary>
  private readonly Kind _kind;
  /// <summary>
  /// True once the user has typed a non-empty name, which stops SuggestName from overwriting it.
  /// </summary>
  private bool _nameEdited;
  /// <summary>
  /// Set only while SuggestName writes the name box, so that this write is not taken as a user
  /// edit.
  /// </summary>
  private bool _settingName;

  private readonly TextBox _nameBox = new() { Dock = DockStyle.Top };
  private readonly TextBox _addressBox = new() { Dock = DockStyle.Top };
  private readonly TextBox _searchBox = new() { Dock = DockStyle.Top, PlaceholderText = Strings.BuiltInSnapInWizard_Search };
  private readonly ListView _controls = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable };
  private readonly RendarenButton _ok = new() { Text = Strings.BuiltInSnapInWizard_Finish, DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(96, 28) };
  private readonly RendarenButton _cancel = new() { Text = Strings.ActiveXPropertiesDialog_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(96, 28) };
  /// <summary>
  /// Full sorted registry list that FillControls filters; it stays empty until the Load read
  /// completes.
  /// </summary>
  private List<(string Name, string Clsid)> _allControls = [];

  public BuiltInSnapInWizard(Kind kind)
  {
    _kind = kind;
    Font = new Font("Segoe UI", 9F);
    Text = kind == Kind.Link ? Strings.BuiltInSnapInWizard_AddWebAddressLinksWizard : Strings.BuiltInSnapInWizard_InsertActivexControlsWizard;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = kind == Kind.Link ? new Size(520, 300) : new Size(560, 480);
    AcceptButton = _ok;
    CancelButton = _cancel;

    // Docked controls are laid out in reverse order of adding, so the Fill description label added
    // first takes the space left below the bold Top title.
    Panel header = new() { Dock = DockStyle.Top, Height = 64, BackColor = AppTheme.Window, Padding = new Padding(16, 10, 16, 8) };
    header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = kind == Kind.Link ? Strings.BuiltInSnapInWizard_EnterTheAddressOfTheWebpageToDisplayAndANameForTheLink : Strings.BuiltInSnapInWizard_SelectTheActivexControlToDisplayAndEnterANameForIt });
    header.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Font = new Font(Font, FontStyle.Bold), Text = kind == Kind.Link ? Strings.BuiltInSnapInWizard_LinkToWebAddress : Strings.BuiltInSnapInWizard_ActivexControl });

    Panel body = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8) };
    FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(12, 8, 12, 12) };
    buttons.Controls.Add(_cancel);
    buttons.Controls.Add(_ok);

    if (kind == Kind.Link)
    {
      // Because of reverse docking, the last Top control added ends up highest, so from top to
      // bottom this reads: address caption, address box, spacer, name caption, name box.
      body.Controls.Add(_nameBox);
      body.Controls.Add(Caption(Strings.BuiltInSnapInWizard_Name));
      body.Controls.Add(new Label { Dock = DockStyle.Top, Height = 12 });
      body.Controls.Add(_addressBox);
      body.Controls.Add(Caption(Strings.BuiltInSnapInWizard_AddressUrl));
      _addressBox.PlaceholderText = "https://www.example.com";
      _addressBox.TextChanged += (_, _) => { SuggestName(Uri.TryCreate(Normalize(_addressBox.Text), UriKind.Absolute, out Uri? uri) ? uri.Host : _addressBox.Text.Trim()); UpdateOk(); };
    }
    else
    {
      _controls.Columns.Add(Strings.BuiltInSnapInWizard_Control, 480);

      Panel nameRow = new() { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(0, 8, 0, 0) };
      nameRow.Controls.Add(_nameBox);
      nameRow.Controls.Add(Caption(Strings.BuiltInSnapInWizard_Name));
      body.Controls.Add(_controls);
      body.Controls.Add(new Label { Dock = DockStyle.Top, Height = 6 });
      body.Controls.Add(_searchBox);
      body.Controls.Add(Caption(Strings.BuiltInSnapInWizard_Control_60));
      body.Controls.Add(nameRow);
      _searchBox.TextChanged += (_, _) => FillControls();
      _controls.SelectedIndexChanged += (_, _) => { if (_controls.SelectedItems.Count == 1) { SuggestName(_controls.SelectedItems[0].Text); } UpdateOk(); };
      _controls.DoubleClick += (_, _) => { if (_ok.Enabled) { _ok.PerformClick(); } };
      // Placeholder row without a Tag, so ChosenData stays empty and OK stays disabled until
      // FillControls clears the list.
      _controls.Items.Add(new ListViewItem(Strings.BuiltInSnapInWizard_Loading) { ForeColor = AppTheme.GrayText });
      // The registry scan runs off the UI thread, and the await resumes on the form's thread; the
      // IsDisposed check skips the fill if the dialog was closed during the scan.
      Load += async (_, _) => { List<(string Name, string Clsid)> controls = await Task.Run(ReadRegisteredControls); _allControls = controls; if (!IsDisposed) { FillControls(); } };
    }

    // Clearing the name box resets _nameEdited to false, so later address or selection changes may
    // suggest a name again.
    _nameBox.TextChanged += (_, _) => { if (!_settingName) { _nameEdited = _nameBox.Text.Length > 0; } UpdateOk(); };

    Controls.Add(body);
    Controls.Add(new Label { Dock = DockStyle.Top, Height = 1, BackColor = AppTheme.Separator });
    Controls.Add(header);
    Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 1, BackColor = AppTheme.Separator });
    Controls.Add(buttons);
    UpdateOk();
    // Added after the layout is built, so the theme is applied to every control the constructor
    // created.
    Load += (_, _) => AppTheme.Apply(this);
  }

  /// <summary>
  /// The name the chosen node is given.
  /// </summary>
  public string ChosenName => _nameBox.Text.Trim();

  /// <summary>
  /// The <c>URL</c> or control <c>CLSID</c> the chosen node hosts.
  /// </summary>
  public string ChosenData => _kind == Kind.Link ? Normalize(_addressBox.Text) : (_controls.SelectedItems.Count == 1 ? _controls.SelectedItems[0].Tag as string ?? string.Empty : string.Empty);

  private static Label Caption(string text) => new() { Dock = DockStyle.Top, Height = 22, Text = text, TextAlign = ContentAlignment.BottomLeft };

  /// <summary>
  /// Adds a scheme to a bare host so the value is directly usable.
  /// </summary>
  private static string Normalize(string text)
  {
    text = text.Trim();
    return text.Length == 0 || text.Contains("://", StringComparison.Ordinal) || text.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ? text : "http://" + text;
  }

  private void SuggestName(string name)
  {
    if (_nameEdited) { return; }
    _settingName = true;
    _nameBox.Text = name;
    _settingName = false;
  }

  /// <summary>
  /// Link mode needs a name plus a normalized address that WebAddress.IsSafe accepts; control mode
  /// needs a name plus a selected item whose Tag is a non-empty CLSID.
  /// </summary>
  private void UpdateOk() => _ok.Enabled = ChosenName.Length > 0 && (_kind == Kind.Link ? WebAddress.IsSafe(ChosenData) : ChosenData.Length > 0);

  /// <summary>
  /// Repopulates the list from the current search, keeping the previously selected control selected if it is still listed.
  /// </summary>
  private void FillControls()
  {
    string filter = _searchBox.Text.Trim();
    // The selected CLSID is captured before Clear discards the selection, so it can be matched
    // against the rebuilt items.
    string? current = _controls.SelectedItems.Count == 1 ? _controls.SelectedItems[0].Tag as string : null;
    _controls.BeginUpdate();
    _controls.Items.Clear();
    foreach ((string name, string clsid) in _allControls)
    {
      // The filter is matched case-insensitively against display names only, not against CLSIDs.
      if (filter.Length > 0 && !name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)) { continue; }
      ListViewItem item = new(name) { Tag = clsid, ToolTipText = clsid };
      _controls.Items.Add(item);
      // The selection is restored by exact CLSID match; both sides come from the same uppercased
      // keys.
      item.Selected = clsid == current;
    }
    _controls.EndUpdate();
    UpdateOk();
  }

  /// <summary>
  /// Enumerates the <c>ActiveX</c> <c>Control</c> <c>CLSID</c>s registered on this computer, each with its display name.
  /// </summary>
  [SuppressMessage("Reliability", "CA1031:Keine allgemeinen Ausnahmetypen abfangen", Justification = "Registration entries can be malformed; skipping one must not lose the rest")]
  private static List<(string Name, string Clsid)> ReadRegisteredControls()
  {
    List<(string Name, string Clsid)> result = [];
    try
    {
      using RegistryKey? classes = Registry.ClassesRoot.OpenSubKey("CLSID");
      if (classes is null) { return result; }

      foreach (string key in classes.GetSubKeyNames())
      {
        try
        {
          using RegistryKey? entry = classes.OpenSubKey(key);
          // Subkeys of CLSID whose names are not GUIDs are skipped.
          if (entry is null || !Guid.TryParse(key, out _)) { continue; }

          // A Control subkey marks a control; TryUse disposes the opened subkey and yields true so
          // the test stays a single expression.
          bool isControl = entry.OpenSubKey("Control") is RegistryKey control && TryUse(control);
          // Controls are also marked by their implemented category.
          if (!isControl)
          {
            using RegistryKey? categories = entry.OpenSubKey(@"Implemented Categories\" + ControlCategory);
            isControl = categories is not null;
          }
          if (!isControl) { continue; }

          object? name = entry.GetValue(null);
          // The key's default value is the display name; classes without a non-empty name are left
          // out, and CLSIDs are uppercased for consistent matching.
          if (name is string text && text.Length > 0) { result.Add((text, key.ToUpperInvariant())); }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }
      }
    }
    catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
    {
      // On a failure outside any single entry, the entries gathered so far are still sorted and
      // returned.
      Native.Diagnostics.Log($"Reading the registered ActiveX controls failed: {ex.Message}");
    }
    // The list is sorted by display name, ignoring case, in the current culture; duplicate names
    // are kept.
    result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
    return result;
  }

  /// <summary>
  /// Disposes a registry key.
  /// </summary>
  internal static bool TryUse(RegistryKey key) { key.Dispose(); return true; }

  /// <summary>
  /// Which extension node the wizard creates.
  /// </summary>
  public enum Kind
  {
    Link,
    ActiveX,
  }
}
