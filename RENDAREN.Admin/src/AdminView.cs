/*
 * Runs a guided diagnostic workflow. The user picks a recipe, DiagnosticRunner runs it, and the
 * returned findings are filtered, sorted and bound to the grid, while the selected finding fills
 * the facts, evidence, next-step and action area of the detail pane. Two cancellation sources act
 * as busy flags: running covers a recipe run or repair action, and externalEvidenceCancellation
 * covers one external evidence capture. Both async entry points return at once while either flag
 * is set. evidenceOwner ties the external evidence panel to the finding it was captured for, so a
 * result that arrives after the selection changed is dropped.
 */
using System.ComponentModel;
using System.Net;
using System.Text;
using RENDAREN.ExternalTools;
using RENDAREN.Theming;
using RENDAREN.SDK;
using RENDAREN.UI.WinForms;
using Microsoft.Win32;

namespace RENDAREN.Admin;

/// <summary>Host-neutral guided Windows diagnostic workflow.</summary>
public partial class AdminView : UserControl, IPaletteAware
{
  /// <summary>
  /// Non-null while a recipe run or action is in flight. IsRunning, the cancel button and Dispose
  /// read it, and RunAsync clears it in its finally block.
  /// </summary>
  private CancellationTokenSource? running;
  /// <summary>
  /// Re-entrancy guard. Assigning layout.MinimumSize inside UpdateWorkspaceExtent can raise
  /// layout.Layout, whose handler calls UpdateWorkspaceExtent again.
  /// </summary>
  private bool updatingWorkspaceExtent;

  /// <summary>
  /// Unfiltered findings from the last completed run. FilterFindings derives the grid view from
  /// this list, and Export writes all of it. It is emptied when a recipe is shown and before each
  /// run re-checks.
  /// </summary>
  private IReadOnlyList<Finding> results = [];
  private readonly SysinternalsEvidencePanel externalEvidence = new();
  /// <summary>
  /// Built in code rather than by the designer, and inserted as the second detail tab by the
  /// constructor.
  /// </summary>
  private readonly TabPage externalEvidencePage = new() { Name = "sysinternalsEvidencePage" };
  /// <summary>
  /// Non-null while one external capture runs. It blocks new runs and captures, and it disables the
  /// capture buttons that ShowActions builds.
  /// </summary>
  private CancellationTokenSource? externalEvidenceCancellation;
  /// <summary>
  /// The finding that the external evidence panel belongs to. ShowFinding cancels any capture and
  /// resets the panel when the current row's finding no longer equals it.
  /// </summary>
  private Finding? evidenceOwner;
  /// <summary>
  /// Palette colours kept for controls created after ApplyPalette, such as dialogs and the action
  /// labels and links.
  /// </summary>
  private Color surface, text, selection, accent;
  private Func<string, string>? toolName;
  /// <summary>
  /// One entry in the status filter. The combo box shows Text through ToString.
  /// </summary>
  private sealed record FindingFilter(string Text, string? State = null, bool Problems = false)
  {
    public override string ToString() => Text;
    /// <summary>
    /// In Problems mode a finding is kept if it offers any action or its state key is not Ok,
    /// Information or NotApplicable. Otherwise a null State keeps everything, and a set State
    /// compares keys case-insensitively. Example: a Warning without actions passes Problems, and an
    /// Ok finding with one action passes too.
    /// </summary>
    public bool Matches(Finding finding)
    {
      var key = FindingStates.Key(finding.State);
      return Problems
        ? finding.Actions?.Count > 0 || key is not ("Ok" or "Information" or "NotApplicable")
        : State is null || key.Equals(State, StringComparison.OrdinalIgnoreCase);
    }
  }
  /// <summary>Whether an external tool or recipe is currently running.</summary>
  public bool IsRunning => running is not null;

  /// <summary>Current finding snapshot, including rich evidence not carried by tabular exports.</summary>
  public IReadOnlyList<Finding> CurrentFindings => results;

  /// <summary>
  /// Reserves 360 logical pixels for the split area, plus margins, padding and the current heights
  /// of toolbar, description and summary. The total goes to both layout.MinimumSize and
  /// AutoScrollMinSize, so a short host scrolls instead of squeezing the grid. Example: at 144 DPI
  /// the 360 becomes 540 device pixels before the other rows are added.
  /// </summary>
  void UpdateWorkspaceExtent()
  {
    // Does nothing when re-entered, while disposing, or when RendarenApplication.CanDispatch
    // returns false for this control.
    if (updatingWorkspaceExtent || IsDisposed || Disposing || !RendarenApplication.CanDispatch(this)) return;
    updatingWorkspaceExtent = true;
    try
    {
      var needed = this.LogicalToDeviceUnits(360) + split.Margin.Vertical + layout.Padding.Vertical;
      foreach (var control in new Control[] { toolbar, description, summary }) needed += control.Height + control.Margin.Vertical;
      var size = new Size(0, needed);
      // Each property is assigned only when it changes, so an equal value does not start another
      // layout pass.
      if (layout.MinimumSize != size) layout.MinimumSize = size;
      if (AutoScrollMinSize != size) AutoScrollMinSize = size;
    }
    finally { updatingWorkspaceExtent = false; }
  }

  // DPI-dependent geometry is parent-size dependent; compute it after layout,
  // handle creation, and each parent DPI handoff.

  /// <summary>Creates the Admin workspace.</summary>
  public AdminView()
  {
    InitializeComponent();
    // With automatic columns off, only the five designer columns bound by DataPropertyName appear
    // when a DataSource is assigned.
    findings.AutoGenerateColumns = false;
    // In the designer, construction stops after the controls are built, with no catalog load,
    // handlers or theme.
    if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
    AutoScroll = true;
    // Device-unit heights depend on layout, the handle and the parent's DPI, so the extent is
    // recomputed after each of those events.
    layout.Layout += (_, _) => UpdateWorkspaceExtent();
    HandleCreated += (_, _) => UpdateWorkspaceExtent();
    this.DpiChangedAfterParent += (_, _) => UpdateWorkspaceExtent();
    // Keeps the split panel minimums fitted on every resize, and fits them once now for the
    // initial size.
    split.SizeChanged += (_, _) => DpiLayout.FitSplitMinimums(split, 120, 180);
    DpiLayout.FitSplitMinimums(split, 120, 180);
    externalEvidencePage.Text = Strings.External_Tab;
    externalEvidencePage.Controls.Add(externalEvidence);
    // Index 1 places the external evidence tab between the evidence tab and the script tab.
    detailTabs.TabPages.Insert(1, externalEvidencePage);
    // detailLayout is docked Top, so it does not fill the page by itself. This handler sizes it,
    // and the page's AutoScroll takes over once the floor exceeds the page's client height.
    evidencePage.Layout += (_, _) =>
    {
      // Preserve legacy minimum as a floor while allowing every rich-evidence
      // child to require its natural height in an accessibility viewport.
      var height = Math.Max(this.LogicalToDeviceUnits(180), evidencePage.ClientSize.Height);
      if (detailLayout.Height != height) detailLayout.Height = height;
    };

    // Refreshes the catalog before its All and Problems lists are read below and in ShowRecipe.
    ScriptCatalog.Refresh();
    recipes.DisplayMember = nameof(DiagnosticRecipe.Name);
    recipes.DrawMode = DrawMode.OwnerDrawFixed;
    recipes.FlatStyle = FlatStyle.Flat;
    recipes.DrawItem += (_, e) =>
    {
      // The selection colour is used only for dropdown list items. The closed edit area, marked
      // ComboBoxEdit, keeps recipes.BackColor even while it is selected.
      using var background = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) && !e.State.HasFlag(DrawItemState.ComboBoxEdit) ? selection : recipes.BackColor);
      e.Graphics.FillRectangle(background, e.Bounds);
      // e.Index is -1 when there is no item to draw, and then only the background is filled.
      if (e.Index >= 0 && recipes.Items[e.Index] is DiagnosticRecipe recipe)
        TextRenderer.DrawText(e.Graphics, recipe.Name, recipes.Font,
            e.Bounds, recipes.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    };
    recipes.Items.AddRange([.. ScriptCatalog.All.Cast<object>()]);
    recipes.SelectedIndexChanged += (_, _) => ShowRecipe();
    // The handler is attached before this line, so selecting index 0 here runs ShowRecipe for the
    // first recipe and fills the description and script.
    recipes.SelectedIndex = 0;
    run.Click += async (_, _) => await RunAsync();
    // Only signals the token. RunAsync's catch reports the cancellation, and its finally
    // re-enables the controls.
    cancel.Click += (_, _) => running?.Cancel();
    export.Click += (_, _) => Export();
    // Built in code. Its width is the larger of the export button's width and the localized text
    // width plus 24 pixels. Example: text measuring 150 against an export width of 140 gives 174.
    var repairHistory = new Button
    {
      Name = "repairHistory",
      Text = Strings.Repair_History,
      AutoSize = false,
      Size = new Size(Math.Max(export.Width, TextRenderer.MeasureText(Strings.Repair_History, Font).Width + 24), export.Height),
      Margin = export.Margin,
      FlatStyle = FlatStyle.Flat,
    };
    toolbar.Controls.Add(repairHistory);
    repairHistory.Click += (_, _) =>
    {
      try
      {
        // The dialog receives the cached palette colours. Any exception it throws is shown in a
        // message box instead of leaving the click handler.
        using var dialog = new Repairs.RepairHistoryDialog(surface, text);
        dialog.ShowDialog(FindForm());
      }
      catch (Exception ex)
      {
        RendarenMessageBox.Show(FindForm(), ex.Message, Strings.Repair_History, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    };
    findings.CurrentCellChanged += (_, _) => ShowFinding();
    // GridCopy.Attach returns the context menu used for the findings grid, and the jump entries
    // below are added to that menu.
    var findingMenu = GridCopy.Attach(findings);
    GridCopy.Attach(facts);
    GridSorting.SetKey(findings, nameof(Finding.Time), nameof(Finding.OccurredAt));
    findingMenu.Opening += (_, _) =>
    {
      // Jump items tagged on earlier openings are removed and disposed before the rebuild, so they
      // never pile up. The separator is added only when at least one jump exists.
      foreach (var item in findingMenu.Items.Cast<ToolStripItem>().Where(i => i.Tag as string == "jump").ToArray()) { findingMenu.Items.Remove(item); item.Dispose(); }
      var jumps = Jumps(findings.CurrentRow?.DataBoundItem as Finding).ToArray();
      if (jumps.Length > 0) findingMenu.Items.Add(new ToolStripSeparator { Tag = "jump" });
      foreach (var (label, open) in jumps)
        findingMenu.Items.Add(new ToolStripMenuItem(string.Format(Strings.Jump_Open, label),
                null, (_, _) => open()) { Tag = "jump" });
    };
    search.TextChanged += (_, _) => FilterFindings();
    statusFilter.AccessibleName = Strings.Filter_Status;
    // The filter order matters: index 1, Problems, is selected below as the default. The state
    // strings must match FindingStates.Key values.
    statusFilter.Items.AddRange([
        new FindingFilter(Strings.Filter_All), new FindingFilter(Strings.Filter_Problems, Problems: true), new FindingFilter(FindingStates.Text("Critical"), "Critical"),
        new FindingFilter(FindingStates.Text("Error"), "Error"), new FindingFilter(FindingStates.Text("Warning"), "Warning"),
        new FindingFilter(FindingStates.Text("NotChecked"), "NotChecked"), new FindingFilter(FindingStates.Text("Notice"), "Notice"), new FindingFilter(FindingStates.Text("Information"), "Information"), new FindingFilter(FindingStates.Text("Ok"), "Ok"), new FindingFilter(FindingStates.Text("NotApplicable"), "NotApplicable")
    ]);
    statusFilter.SelectedIndexChanged += (_, _) => FilterFindings();
    statusFilter.SelectedIndex = 1;
    // Entering the box collapses the selection to the caret, so tabbing into it does not highlight
    // all of the text.
    evidence.Enter += (_, _) => evidence.Select(evidence.SelectionStart, 0);
    // Runs last, so the recursive palette pass also reaches the controls created in code above.
    ApplyPalette(ThemeResolver.LoadActive());
  }

  /// <summary>Selects a recipe by identifier.</summary>
  public void SelectRecipe(string id) => recipes.SelectedItem = ScriptCatalog.Find(id);

  /// <summary>
  /// Switching recipe discards earlier results, the search text and the grid rows, so one recipe's
  /// findings never show under another. Catalog load problems are appended to the summary and
  /// listed in the evidence box.
  /// </summary>
  void ShowRecipe()
  {
    if (recipes.SelectedItem is not DiagnosticRecipe recipe) return;
    // A recipe that is not built in gets a second line stating its origin.
    description.Text = recipe.Description +
      (recipe.BuiltIn ? "" : "\r\n" + string.Format(Strings.Recipe_Origin, recipe.Origin));
    script.Text = ScriptCatalog.Script(recipe.Id);
    results = [];
    // Clearing a non-empty search raises TextChanged, which runs FilterFindings against empty
    // results. The summary set below is therefore the final text.
    search.Clear();
    findings.DataSource = null;
    ShowFinding();
    export.Enabled = false;
    summary.Text = Strings.Summary_Ready;
    if (ScriptCatalog.Problems.Count > 0)
    {
      summary.Text += " · " + string.Format(Strings.Summary_ScriptsNotLoaded, ScriptCatalog.Problems.Count);
      // This is set after ShowFinding cleared the evidence box, so the list of catalog problems
      // stays visible.
      evidence.Text = Strings.Evidence_ScriptsNotLoaded + "\r\n\r\n" +
          string.Join("\r\n", ScriptCatalog.Problems);
    }
  }

  /// <summary>
  /// Without an action, this runs the selected recipe under a three-minute limit. With an action,
  /// it confirms the action, runs it under a twenty-minute limit, then runs the recipe again and
  /// reselects a relevant finding. It returns at once while a run or capture is active or when no
  /// recipe is selected.
  /// </summary>
  async Task RunAsync(CheckAction? action = null)
  {
    if (running is not null || externalEvidenceCancellation is not null || recipes.SelectedItem is not DiagnosticRecipe recipe) return;
    // ConfirmAction fills this dictionary, keyed by credential input, and RunActionAsync receives
    // it.
    var credentials = new Dictionary<string, NetworkCredential>();
    if (action is not null && !ConfirmAction(action, credentials)) return;
    // Acquire the finding while no background task owns CurrentCellChanged.
    var initiatingFinding = findings.CurrentRow?.DataBoundItem as Finding;
    // This one source handles both the timeout and the user's cancel. Either one ends up in the
    // OperationCanceledException catch below.
    var operation = new CancellationTokenSource(action is null
        ? TimeSpan.FromMinutes(3)
        : TimeSpan.FromMinutes(20));
    try
    {
      running = operation;
      // Toolbar and action buttons stay disabled for the whole operation, leaving cancel as the
      // only command.
      run.Enabled = recipes.Enabled = export.Enabled = actions.Enabled = false;
      cancel.Enabled = true;
      string? actionOutput = null;
      var inconclusive = false;
      var refreshed = false;
      try
      {
        if (action is not null)
        {
          summary.Text = string.Format(Strings.Summary_ActionRunning, action.Label);
          actionOutput = await DiagnosticRunner.RunActionAsync(recipe.Id, action, credentials, operation.Token, initiatingFinding);
          // The provider may report that it could not verify the outcome. Show
          // its exact statement, then verify before any success wording.
          if (recipe.Id == "system-files" && (actionOutput?.StartsWith(
              "RENDAREN_ACTION_STATUS:NOT_CHECKED", StringComparison.Ordinal) ?? false))
          {
            inconclusive = true;
            // Example: output of "RENDAREN_ACTION_STATUS:NOT_CHECKED Scan incomplete" becomes
            // "Scan incomplete".
            actionOutput = actionOutput["RENDAREN_ACTION_STATUS:NOT_CHECKED".Length..].TrimStart();
          }
          // The control may have been disposed during the await. Returning stops any further
          // control access, and the finally blocks still run.
          if (IsDisposed) return;
        }
        // Clears the old findings before the re-check, so stale rows are not shown while it runs.
        results = [];
        findings.DataSource = null;
        ShowFinding();
        summary.Text = action is null ? Strings.Summary_CheckRunning : Strings.Summary_ActionDoneRechecking;
        results = await DiagnosticRunner.RunAsync(recipe.Id, operation.Token);
        if (IsDisposed) return;
        // FilterFindings rewrites the summary, and the action outcome is then prefixed to that
        // text.
        FilterFindings();
        refreshed = true;
        if (action is not null)
        {
          RestoreFindingAfterRepair(initiatingFinding);
          summary.Text = string.Format(inconclusive ? Strings.Summary_ActionInconclusive : Strings.Summary_ActionDone, action.Label) + " · " + summary.Text;
          // Provider diagnostics can exceed a readable single-line status label.
          if (!string.IsNullOrWhiteSpace(actionOutput))
            RendarenMessageBox.Show(FindForm(), actionOutput.Trim(), action.Label,
                MessageBoxButtons.OK, inconclusive ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
      }
      catch (OperationCanceledException)
      {
        if (!IsDisposed) summary.Text = Strings.Summary_Cancelled;
      }
      catch (Exception ex)
      {
        if (IsDisposed) return;
        var verb = action is null ? Strings.Summary_CheckFailed : string.Format(Strings.Summary_ActionFailed, action.Label);
        var status = $"{verb} · {recipe.Name} ({recipe.Id})";
        summary.Text = status;
        // Converts bare \n to \r\n for the TextBox, and folds any resulting \r\r\n from original
        // \r\n pairs back to \r\n.
        evidence.Text = ex.ToString().Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
        detailTabs.SelectedTab = evidencePage;
        RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.Admin", status, ex);
      }
      finally
      {
        // running is cleared before ShowFinding below, so the capture buttons it rebuilds come out
        // enabled.
        running = null;
        if (!IsDisposed)
        {
          run.Enabled = recipes.Enabled = actions.Enabled = true;
          cancel.Enabled = false;
          // Export stays enabled whenever results holds findings. That includes an earlier run's
          // findings when an action failed before the re-check cleared them.
          export.Enabled = results.Count > 0;
          if (action is not null && refreshed) ShowFinding();
        }
      }
    }
    finally { operation?.Dispose(); }
  }

  /// <summary>
  /// Applies four gates in order: the permission demand, elevation when the action requires it, a
  /// Yes/No prompt that defaults to No, and one credential prompt per input. Declining any of them
  /// returns false, and RunAsync then does nothing.
  /// </summary>
  bool ConfirmAction(CheckAction action, Dictionary<string, NetworkCredential> credentials)
  {
    if (!RendarenPermissions.Demand(FindForm(), "admin.write", action.Label)) return false;
    if (action.RequiresAdmin && !DiagnosticRunner.IsElevated)
    {
      RendarenMessageBox.Show(FindForm(), Strings.Action_NeedsAdmin, action.Label,
          MessageBoxButtons.OK, MessageBoxIcon.Information);
      return false;
    }
    var message = string.IsNullOrWhiteSpace(action.Confirm)
        ? Strings.Action_ChangesSystem : action.Confirm;
    var decision = RendarenMessageBox.Show(FindForm(), message + "\r\n\r\n" + Strings.Action_RunNow,
        action.Label, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
    if (decision != DialogResult.Yes) return false;
    foreach (var input in action.CredentialInputs)
    {
      var credential = CredentialDialog.Ask(FindForm(), action.Label, surface, text, input);
      if (credential is null) return false;
      credentials[input] = credential;
    }
    return true;
  }

  /// <summary>
  /// Search text is split on spaces, and every term must appear, case-insensitively, in one string
  /// built from check, state text, evidence, event id, time, log name and fact values. Example:
  /// "disk warn" matches a Disk check whose state text contains Warning. Rows sort by state rank,
  /// then newest first, with undated findings last.
  /// </summary>
  void FilterFindings()
  {
    var terms = search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var filter = statusFilter.SelectedItem as FindingFilter;
    var view = results.Where(r => filter?.Matches(r) ?? true)
        .Where(r => terms.All(t => $"{r.Check} {r.StateText} {r.Evidence} {r.EventId} {r.Time} {r.LogName} {string.Join(" ", r.Facts?.Values ?? Enumerable.Empty<string>())}".Contains(t, StringComparison.OrdinalIgnoreCase)))
        .OrderBy(r => FindingStates.Rank(r.State)).ThenByDescending(r => r.OccurredAt).ToList();
    var hasTime = results.Any(r => r.OccurredAt is not null);
    // The Time and EventId columns are hidden when no finding has a timestamp.
    findingTimeColumn.Visible = findingEventIdColumn.Visible = hasTime;
    // Each call binds a new list, which moves the current row, so ShowFinding below brings the
    // detail pane back in line.
    findings.DataSource = new BindingList<Finding>(view);
    // Under the Problems filter, the counts of critical or error, warning and not-checked findings
    // come from all results. Otherwise the summary reports shown versus total, dated findings,
    // warnings and not-checked findings.
    summary.Text = results.Count == 0 ? Strings.Summary_Ready :
        filter?.Problems ?? false
        ? (view.Count == 0
            ? (terms.Length == 0 ? Strings.Summary_NoProblems : Strings.Summary_NoMatches)
            : string.Format(Strings.Summary_Problems, view.Count,
                results.Count(r => FindingStates.Key(r.State) is "Critical" or "Error"),
                results.Count(r => FindingStates.Key(r.State) == "Warning"),
                results.Count(r => FindingStates.Key(r.State) == "NotChecked")))
        : string.Format(Strings.Summary_Findings, view.Count, results.Count,
            results.Count(r => r.OccurredAt is not null), results.Count(r => FindingStates.Key(r.State) == "Warning"), results.Count(r => FindingStates.Key(r.State) == "NotChecked"));
    ShowFinding();
    if (results.Count > 0 && view.Count == 0 && terms.Length == 0 && filter?.Problems == true)
      evidence.Text = Strings.Evidence_NoProblems;
  }

  void RestoreFindingAfterRepair(Finding? previous)
  {
    // Only rows bound to a Finding are candidates.
    var rows = findings.Rows.Cast<DataGridViewRow>().Where(row => row.DataBoundItem is Finding).ToArray();
    // Re-acquire a finding in this order: the same check and event that still
    // offers actions, any finding offering a restart, any finding with actions,
    // then the same check and event.
    var row = rows.FirstOrDefault(row => row.DataBoundItem is Finding finding
        && previous is not null && finding.Check == previous.Check
        && finding.EventId == previous.EventId && finding.Actions?.Count > 0)
        ?? rows.FirstOrDefault(row => row.DataBoundItem is Finding finding
            && finding.Actions?.Any(action => action.Id == "restart") == true)
        ?? rows.FirstOrDefault(row => row.DataBoundItem is Finding finding
            && finding.Actions?.Count > 0)
        ?? rows.FirstOrDefault(row => row.DataBoundItem is Finding finding
            && previous is not null && finding.Check == previous.Check
            && finding.EventId == previous.EventId);
    if (row is null) return;
    // The current cell must be in a visible column, and Time and EventId may be hidden, so the
    // first visible column is used.
    var column = findings.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
    if (column is not null) findings.CurrentCell = row.Cells[column.Index];
    ShowFinding();
  }

  void ShowFinding()
  {
    var current = findings.CurrentRow?.DataBoundItem as Finding;
    if (current != evidenceOwner)
    {
      evidenceOwner = current;
      // Cancelling here makes InspectExternalAsync drop its result, because it checks both the
      // token and evidenceOwner.
      externalEvidenceCancellation?.Cancel();
      externalEvidence.Reset();
    }
    if (findings.CurrentRow?.DataBoundItem is Finding finding)
    {
      // Two fixed rows, check and state, come first, followed by the finding's own facts in their
      // stored order.
      facts.Rows.Clear();
      facts.Rows.Add(Strings.Fact_Finding, finding.Check);
      facts.Rows.Add(Strings.Fact_State, finding.StateText);
      if (finding.Facts is not null)
        foreach (var fact in finding.Facts) facts.Rows.Add(fact.Key, fact.Value);
      var evidenceText = finding.Evidence;
      if (!string.IsNullOrWhiteSpace(finding.TechnicalDetails))
        evidenceText += "\n\n" + Strings.TechnicalDetails_Heading + "\n" + finding.TechnicalDetails;
      evidence.Text = evidenceText.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
      nextStep.Text = Strings.NextStep_Heading + "\r\n" + finding.NextStep;
      evidence.Select(0, 0);
      evidence.ScrollToCaret();
    }
    else { evidence.Clear(); nextStep.Clear(); facts.Rows.Clear(); }
    // Runs in both branches. For no finding it removes every action control and hides the row.
    ShowActions(findings.CurrentRow?.DataBoundItem as Finding);
  }

  /// <summary>Opens one of this host's own reference tools by vendor ID.</summary>
  [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public Func<string, bool>? OpenTool { get; set; }

  /// <summary>Resolves an enabled, mapped, host-owned tool catalog ID for navigation actions.</summary>
  [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public Func<string, string?>? ToolName { get => toolName; set { toolName = value; ShowFinding(); } }

  /// <summary>Navigates to a finding target owned by another RENDAREN host.</summary>
  [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public Func<FindingTarget, bool>? Navigate { get; set; }

  /// <summary>
  /// Yields nothing unless both OpenTool and ToolName are set. The target's tool comes first, and
  /// clicking it tries Navigate, then OpenTool when Navigate is unset or returns false. Related
  /// tools from the finding, then from the recipe, follow once each, case-insensitively, skipping
  /// the target tool and any id ToolName maps to null. Example: finding tools "A" and "a", recipe
  /// tool "B" and target tool "B" give the target jump plus one "A".
  /// </summary>
  internal IEnumerable<(string Label, Action Open)> Jumps(Finding? finding)
  {
    if (OpenTool is null || ToolName is null) yield break;
    var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var target = finding?.Target;
    if (target is not null && ToolName(target.Tool) is { } primary)
    {
      var label = string.IsNullOrWhiteSpace(target.Name) ? primary : $"{primary}: {target.Name}";
      yield return (label, () => { if (Navigate?.Invoke(target) != true) OpenTool?.Invoke(target.Tool); });
      shown.Add(target.Tool);
    }
    var related = (finding?.RelatedTools ?? []).Concat((recipes.SelectedItem as DiagnosticRecipe)?.RelatedTools ?? []);
    foreach (var id in related.Distinct(StringComparer.OrdinalIgnoreCase))
      if (shown.Add(id) && ToolName(id) is { } label) yield return (label, () => OpenTool?.Invoke(id));
  }

  void ShowActions(Finding? finding)
  {
    // Disposing the old controls also removes them from actions, so every selection rebuilds the
    // row from scratch.
    foreach (Control child in actions.Controls.Cast<Control>().ToArray()) child.Dispose();
    var processActions = finding?.Actions ?? [];
    foreach (var action in processActions)
    {
      var button = new RendarenButton { Text = action.Label + (action.RequiresAdmin
          ? " (" + Strings.Action_Administrator + ")" : ""), AutoSize = true, Height = 32 };
      button.Click += async (_, _) => await RunAsync(action);
      actions.Controls.Add(button);
    }
    var sysinternals = SysinternalsFindingEvidence.Plans(finding);
    foreach (var plan in sysinternals)
    {
      var label = plan.Label;
      var command = new RendarenButton { Name = "sysinternals_" + plan.ToolId,
          Text = label, AutoSize = true, Height = 32,
          Enabled = running is null && externalEvidenceCancellation is null };
      // Captures the finding at build time. InspectExternalAsync ignores the click if that finding
      // no longer equals evidenceOwner.
      command.Click += async (_, _) => await InspectExternalAsync(finding, plan);
      actions.Controls.Add(command);
    }
    var jumps = Jumps(finding).ToArray();
    if (jumps.Length > 0)
    {
      actions.Controls.Add(new Label { Text = Strings.Jump_ContinueIn, AutoSize = true,
          Margin = new Padding(processActions.Count > 0 ? 12 : 0, 9, 4, 0), BackColor = surface, ForeColor = text });
      foreach (var (label, open) in jumps)
      {
        var link = new LinkLabel { Text = label, AutoSize = true,
            Margin = new Padding(0, 9, 10, 0), LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = surface, LinkColor = accent, ActiveLinkColor = accent,
            VisitedLinkColor = accent, AccessibleName = string.Format(Strings.Jump_Open, label) };
        link.LinkClicked += (_, _) => open();
        actions.Controls.Add(link);
      }
    }
    // Hidden when empty, so the auto-sized third row of detailLayout collapses.
    actions.Visible = processActions.Count > 0 || sysinternals.Count > 0 || jumps.Length > 0;
  }

  /// <summary>
  /// Chooses one of four paths by plan. The sysmon tool id reads registry evidence, a service name
  /// reads service permissions, a process id with listdlls reads modules, and anything else runs an
  /// external tool and evaluates its capture. The first three paths demand a read permission first.
  /// </summary>
  async Task InspectExternalAsync(Finding? finding, SysinternalsFindingEvidence.Plan plan)
  {
    if (running is not null || externalEvidenceCancellation is not null || finding != evidenceOwner) return;
    var operation = new CancellationTokenSource();
    externalEvidenceCancellation = operation;
    externalEvidence.SetLoading(plan.Label);
    // Switches tabs so the loading state is visible while the capture runs.
    detailTabs.SelectedTab = externalEvidencePage;
    try
    {
      SysinternalsFindingEvidence.Result evidence;
      if (plan.ToolId == "sysmon")
      {
        if (!RendarenPermissions.Demand(FindForm(), "rendaren.external-tools.read", Strings.Sysmon_Action))
        {
          externalEvidence.Reset();
          return;
        }
        evidence = await SysmonRegistryEvidence.CaptureAsync(finding!, operation.Token);
      }
      else if (plan.ServiceName is { } serviceName)
      {
        if (!RendarenPermissions.Demand(FindForm(), "rendaren.external-tools.read", Strings.External_Title))
        {
          externalEvidence.Reset();
          return;
        }
        // The token passed to Task.Run only prevents the work from starting after cancellation. It
        // does not stop the work once it is running.
        var capture = await Task.Run(() => WindowsDiagnosticData.ServicePermissions(serviceName), operation.Token);
        evidence = new SysinternalsFindingEvidence.Result("Windows SCM", capture.Version,
          capture.CapturedAtUtc, 0, string.Format(Strings.External_ServiceAclSummary, serviceName), capture.RawOutput)
        { Data = capture };
      }
      else if (plan.ProcessId is { } modulePid && plan.ToolId == "listdlls")
      {
        if (!RendarenPermissions.Demand(FindForm(), "rendaren.external-tools.read", Strings.External_Title))
        {
          externalEvidence.Reset();
          return;
        }
        var capture = await Task.Run(() => WindowsDiagnosticData.ProcessModules(modulePid, operation.Token), operation.Token);
        evidence = new SysinternalsFindingEvidence.Result("Windows modules", capture.Version,
          capture.CapturedAtUtc, 0, string.Format(Strings.External_ProcessSummary, modulePid), capture.RawOutput)
        { Data = capture };
      }
      else
      {
        var capture = plan.ServiceName is { } service
          ? await RendarenExternalToolEvidence.InspectServicePermissionsAsync(this, service, operation.Token)
          : plan.ProcessId is { } processId
            ? await RendarenExternalToolEvidence.InspectProcessAsync(this, plan.ToolId, processId, operation.Token)
            : await RendarenExternalToolEvidence.InspectReadOnlyAsync(this, plan.ToolId, operation.Token);
        // A null capture resets the panel and ends without showing a result.
        if (capture is null)
        {
          if (!IsDisposed) externalEvidence.Reset();
          return;
        }
        evidence = await Task.Run(() => SysinternalsFindingEvidence.Evaluate(finding!, plan, capture), operation.Token);
      }
      // The result is shown only if it was not cancelled and still belongs to the current finding.
      if (!IsDisposed && !operation.IsCancellationRequested && finding == evidenceOwner)
        externalEvidence.ShowResult(evidence);
    }
    catch (OperationCanceledException)
    {
      if (!IsDisposed && finding == evidenceOwner) externalEvidence.Reset();
    }
    catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or
        NotSupportedException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or
        HttpRequestException or System.Security.Cryptography.CryptographicException or System.Xml.XmlException)
    {
      // Failures after cancellation are not reported.
      if (!IsDisposed && !operation.IsCancellationRequested)
      {
        externalEvidence.SetFailure(plan.Label, ex);
        RendarenErrorDialog.Show(this, Strings.External_Title, Strings.External_Error, ex);
      }
    }
    finally
    {
      // Clears the field only if it still holds this operation, then rebuilds the actions so the
      // capture buttons come back enabled.
      if (externalEvidenceCancellation == operation) externalEvidenceCancellation = null;
      operation.Dispose();
      if (!IsDisposed) ShowActions(findings.CurrentRow?.DataBoundItem as Finding);
    }
  }

  /// <summary>
  /// Writes all results, not only the filtered view, as UTF-8 text. The text is formatted with the
  /// machine name, the current time and the versions of this assembly and the entry assembly, using
  /// "unavailable" when there is no entry assembly. Only IO and access errors are caught.
  /// </summary>
  void Export()
  {
    using var dialog = new SaveFileDialog
    {
      Filter = Strings.Export_Filter + " (*.txt)|*.txt",
      FileName = Strings.Export_FileName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt"
    };
    if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
    try
    {
      var product = System.Reflection.Assembly.GetEntryAssembly();
      System.IO.File.WriteAllText(dialog.FileName, AdminReportFormatter.Format(results,
          Environment.MachineName, DateTimeOffset.Now, string.Format(Strings.Export_AllFindings, results.Count),
          Strings.Export_NextStep,
          AdminReportFormatter.AssemblyVersion(typeof(AdminView).Assembly),
          product?.GetName().Name ?? "unavailable",
          AdminReportFormatter.AssemblyVersion(product)), Encoding.UTF8);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      RendarenErrorDialog.Show(FindForm(), Strings.Export_Title, Strings.Export_Failed, ex);
    }
  }

  /// <inheritdoc />
  public void ApplyPalette(ThemePalette palette)
  {
    // Cached for controls created later by ShowActions and for the dialogs.
    surface = palette.Surface; text = palette.Text; selection = palette.Selection; accent = palette.Accent;
    var border = palette.Border;
    var header = palette.Header;
    // Recursive, so every descendant, including controls added in code, gets the surface and text
    // colours.
    void Apply(Control root)
    {
      root.BackColor = surface;
      root.ForeColor = text;
      foreach (Control child in root.Controls) Apply(child);
    }
    Apply(this);

    findings.BackgroundColor = surface;
    findings.EnableHeadersVisualStyles = false;
    findings.DefaultCellStyle.BackColor = surface;
    findings.DefaultCellStyle.ForeColor = text;
    findings.DefaultCellStyle.SelectionBackColor = selection;
    findings.DefaultCellStyle.SelectionForeColor = text;
    findings.ColumnHeadersDefaultCellStyle.BackColor = header;
    findings.ColumnHeadersDefaultCellStyle.ForeColor = text;
    findings.ColumnHeadersDefaultCellStyle.SelectionBackColor = header;
    findings.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
    findings.GridColor = border;

    facts.BackgroundColor = surface;
    facts.EnableHeadersVisualStyles = false;
    // Assigns clones so the two grids never share one style object. factValueColumn keeps its own
    // wrap style.
    facts.DefaultCellStyle = findings.DefaultCellStyle.Clone();
    facts.ColumnHeadersDefaultCellStyle = findings.ColumnHeadersDefaultCellStyle.Clone();
    facts.GridColor = findings.GridColor;

    foreach (var button in toolbar.Controls.OfType<Button>()
        .Concat(actions.Controls.OfType<Button>()))
      button.FlatAppearance.BorderColor = findings.GridColor;
    externalEvidence.ApplyPalette(palette);
    externalEvidencePage.BackColor = surface;
    detailTabs.Invalidate();
  }

  /// <summary>Releases the panel and workflow.</summary>
  protected override void Dispose(bool disposing)
  {
    // Cancels pending work so its awaits end. The handlers check IsDisposed after each await.
    // running is disposed by RunAsync's own finally.
    if (disposing) { running?.Cancel(); externalEvidenceCancellation?.Cancel(); externalEvidenceCancellation?.Dispose(); }
    base.Dispose(disposing);
  }
}
