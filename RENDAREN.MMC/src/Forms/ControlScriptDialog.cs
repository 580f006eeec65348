/*
 * Lets the user edit a node's PowerShell script, save it back through the Script property, and run
 * it against the control that the supplied callback returns at that moment. Before a run,
 * ControlScript is asked whether consent already exists for this console file and script. If it
 * does not, the user must pass a permission demand and then answer a warning prompt that defaults
 * to No. Only after that is consent recorded and the script run synchronously, and its output and
 * success are shown in the lower pane.
 */
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;

using System.Globalization;

namespace RENDAREN.MMC.Forms;

/// <summary>
/// Edits a console node's <c>PowerShell</c> script and runs it against that node's live control.
/// </summary>
/// <remarks>The script is part of the console file, so the first run of it is confirmed.</remarks>
internal sealed class ControlScriptDialog : RendarenDialog
{
  /// <summary>
  /// Called on each run rather than once, so the script gets whatever control the node holds when
  /// Run is pressed; it may return null.
  /// </summary>
  private readonly Func<object?> _getControl;
  /// <summary>
  /// Null for an unsaved console; it is passed to the consent checks and to the run, and it names
  /// the source in the warning.
  /// </summary>
  private readonly string? _consoleFilePath;
  private readonly string _nodeName;
  private readonly TextBox _editor;
  private readonly TextBox _output;

  /// <summary>
  /// Initializes a new instance.
  /// </summary>
  public ControlScriptDialog(string nodeName, string? script, string? consoleFilePath, Func<object?> getControl)
  {
    _editor = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Cascadia Mono", 10F, FontStyle.Regular, GraphicsUnit.Point) };
    _output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = AppTheme.Window, Font = new Font("Cascadia Mono", 10F, FontStyle.Regular, GraphicsUnit.Point) };
    _getControl = getControl;
    _consoleFilePath = consoleFilePath;
    _nodeName = nodeName;
    // A node without a script starts from the template text.
    _editor.Text = script ?? DefaultTemplate;

    Font = new Font("Segoe UI", 9F);
    Text = string.Format(CultureInfo.CurrentCulture, Strings.ControlScriptDialog_Script, nodeName);
    FormBorderStyle = FormBorderStyle.Sizable;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = new Size(680, 620);
    MinimumSize = new Size(480, 400);

    Panel header = new() { Dock = DockStyle.Top, Height = 60, BackColor = AppTheme.Window, Padding = new Padding(16, 10, 16, 8) };
    header.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = AppTheme.GrayText, Text = Strings.ControlScriptDialog_PowershellTheControlIsAvailableAsControlTheScriptOnlyRunsWhenYouR });
    header.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Font = new Font(Font, FontStyle.Bold), Text = Strings.ControlScriptDialog_AutomationScript });

    SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360 };
    split.Panel1.Controls.Add(_editor);
    split.Panel1.Padding = new Padding(12, 8, 12, 4);
    split.Panel2.Controls.Add(_output);
    split.Panel2.Controls.Add(new Label { Dock = DockStyle.Top, Height = 20, Text = Strings.ControlScriptDialog_Output, ForeColor = AppTheme.GrayText });
    split.Panel2.Padding = new Padding(12, 4, 12, 4);

    RendarenButton run = new() { Text = Strings.ControlScriptDialog_Run, AutoSize = true, MinimumSize = new Size(96, 28) };
    RendarenButton save = new() { Text = Strings.ControlScriptDialog_Save, DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(96, 28) };
    RendarenButton close = new() { Text = Strings.ControlScriptDialog_Close, DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(96, 28) };
    run.Click += (_, _) => RunScript();
    // The editor accepts Return itself, so Enter there inserts a newline instead of pressing Save.
    AcceptButton = save;
    CancelButton = close;
    FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(12, 8, 12, 12) };
    buttons.Controls.Add(close);
    buttons.Controls.Add(save);
    buttons.Controls.Add(run);

    Controls.Add(split);
    Controls.Add(new Label { Dock = DockStyle.Top, Height = 1, BackColor = AppTheme.Separator });
    Controls.Add(header);
    Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 1, BackColor = AppTheme.Separator });
    Controls.Add(buttons);
    Load += (_, _) => AppTheme.Apply(this);
  }

  /// <summary>
  /// The script the node keeps, or <c>null</c> when it is empty.
  /// </summary>
  public string? Script => string.IsNullOrWhiteSpace(_editor.Text) ? null : _editor.Text;

  /// <summary>
  /// The script a new node starts from.
  /// </summary>
  private static string DefaultTemplate => Strings.ControlScriptDialog_ControlIsTheActivexControlOfThisNodeExampleShowPropertiesControlG;

  private void RunClicked(object? sender, EventArgs e) => RunScript();

  private void ApplyTheme(object? sender, EventArgs e) => AppTheme.Apply(this);

  private void RunScript()
  {
    string script = _editor.Text;
    // An empty or whitespace-only editor does nothing, not even a consent check.
    if (string.IsNullOrWhiteSpace(script)) { return; }
    // The confirmation is shown only when no consent exists for this file path and script text; a
    // refused permission or a No answer ends the run.
    if (!ControlScript.HasConsent(_consoleFilePath, script) && !Confirm(script)) { return; }
    // Consent is recorded before running, including when it already existed.
    ControlScript.GrantConsent(_consoleFilePath, script);
    _output.Text = Strings.ControlScriptDialog_Running;
    // Lets the "running" text paint before the synchronous Run blocks the UI thread.
    Application.DoEvents();
    ControlScript.Result result = ControlScript.Run(_consoleFilePath, script, _getControl());
    _output.Text = result.Output;
    // The output colour tells a failed run apart from a successful one.
    _output.ForeColor = result.Succeeded ? AppTheme.WindowText : AppTheme.SuitePalette.Danger;
  }

  /// <summary>
  /// Makes the first run of a saved script an explicit decision, since a console file may have come from anywhere.
  /// </summary>
  private bool Confirm(string script)
  {
    // The permission demand comes first; if it is refused, no prompt is shown and the run is
    // cancelled.
    if (!RendarenPermissions.Demand(this, "mmc.write", _nodeName)) { return false; }
    // A saved console is named by its file name in quotation marks, without its folder; an unsaved
    // one uses a fixed phrase.
    string file = _consoleFilePath is null ? Strings.ControlScriptDialog_ThisUnsavedConsole : "„" + Path.GetFileName(_consoleFilePath) + "“";
    // The second button (No) is the default, so pressing Enter declines; only an explicit Yes
    // returns true.
    return RendarenMessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, Strings.ControlScriptDialog_ThisScriptFromRunsCodeOnYourComputerAndCanPerformAnyActionYourUse, file) + Strings.ControlScriptDialog_OnlyRunItIfYouHaveReviewedItsContentsAndTrustItsSource + Strings.ControlScriptDialog_RunNow, string.Format(CultureInfo.CurrentCulture, Strings.ControlScriptDialog_RunScript, _nodeName), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
  }
}
