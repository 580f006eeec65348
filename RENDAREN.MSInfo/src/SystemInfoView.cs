/*
 * A WinForms user control that lists system-information categories in a tree and shows the
 * selected one in a grid. Results are cached per category id, either from live collection through
 * SystemInformationCollector or from an opened report, which replaces the live data. Long-running
 * work goes through RunAsync, which allows one operation at a time and ties its token to the
 * control's lifetime. Selection, the search text and report state all feed DisplaySelected, which
 * rebuilds the grid's DataTable from the cache on each call. The back panel and display categories
 * bypass the grid and use their own panels.
 */
using System.ComponentModel;
using System.Data;
using System.Text.Json;

using RENDAREN.Cli;
using RENDAREN.ExternalTools.Tools;
using RENDAREN.Theming;
using RENDAREN.Theming.Presets;
using RENDAREN.UI.WinForms;
using RENDAREN.UI.WinForms.Controls;

namespace RENDAREN.MSInfo;

/// <summary>Native Windows Information Viewer and report workbench.</summary>
public partial class SystemInfoView : UserControl, IPaletteAware
{
  /// <summary>
  /// Cancelled when the control goes away; every operation token is linked to it, so cancelling it
  /// cancels any running query too.
  /// </summary>
  readonly CancellationTokenSource lifetime = new();
  /// <summary>
  /// The running operation's token source, set and cleared only by RunAsync.
  /// </summary>
  CancellationTokenSource? operation;
  /// <summary>
  /// Results keyed by category id, compared case-insensitively. In report mode it holds only the
  /// report's categories, so a missing key means no data to show.
  /// </summary>
  readonly Dictionary<string, InformationResult> cache = new(StringComparer.OrdinalIgnoreCase);
  readonly System.Windows.Forms.Timer debounce = new() { Interval = 350 };
  InformationReport? openedReport;
  /// <summary>
  /// Either a category id, "backpanel", "display" or "snapshot:" followed by a snapshot id;
  /// DisplaySelected branches on these forms.
  /// </summary>
  string selectedId = "summary";
  /// <summary>
  /// Makes the first load happen once, on the first time the control becomes visible.
  /// </summary>
  bool started;
  /// <summary>
  /// Set for the whole span of a RunAsync call; a second request while set is refused.
  /// </summary>
  bool busy;
  /// <summary>
  /// Re-entry guard for UpdateDetailsScrollExtent.
  /// </summary>
  bool updatingDetailsScroll;
  /// <summary>
  /// Row indices of section headings returned by PropertyView.Build, styled by StyleSections.
  /// </summary>
  HashSet<int> sectionRows = [];
  ThemePalette palette = ThemePalette.Light;
  Color surface, foreground, muted, border, selection, accent;
  readonly Stack<string> back = new();
  readonly Stack<string> forward = new();
  bool navigatingHistory;
  ToolTip tips = new();
  Font groupFont = default!;
  string informationSortColumn = "";
  bool informationSortDescending;
  DisplaySnapshot? displaySnapshot;
  TableLayoutPanel displayConnectionsFrame = default!;
  DisplayConnectionsControl displayConnections = default!;
  Label displayConnectionsNote = default!;
  System.Windows.Forms.Timer displayLiveTimer = default!;
  DisplayTelemetrySession? displayTelemetrySession;
  bool displayLiveBusy;
  bool displayTopologyDirty;
  /// <summary>
  /// Incremented whenever a report is loaded.
  /// </summary>
  int displayGeneration;
  BackPanelSnapshot? backPanelSnapshot;
  TableLayoutPanel backPanelFrame = default!;
  BackPanelControl backPanel = default!;
  Label backPanelNote = default!;
  IContainer? components;
  RendarenButton refreshButton = default!;
  RendarenButton saveButton = default!;
  RendarenButton openButton = default!;
  RendarenButton exportButton = default!;
  RendarenButton copyButton = default!;
  RendarenButton cancelButton = default!;
  RendarenButton printButton = default!;
  TableLayoutPanel layout = default!;
  TableLayoutPanel searchPanel = default!;
  TableLayoutPanel overview = default!;
  SummaryCard windowsCard = default!;
  SummaryCard processorCard = default!;
  SummaryCard memoryCard = default!;
  FlowLayoutPanel toolbar = default!;
  RendarenButton backButton = default!;
  RendarenButton forwardButton = default!;
  FlowLayoutPanel related = default!;
  TextBox search = default!;
  CheckBox allCategories = default!;
  SplitContainer split = default!;
  TreeView categories = default!;
  DataGridView values = default!;
  Label heading = default!;
  Label status = default!;
  TextBox diagnostics = default!;

  /// <summary>Gets or sets the read-only snapshot providers shown by stand-alone and in-app hosts.</summary>
  [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public IEnumerable<ReportSnapshotProvider>? SnapshotProviders { get; set; }

  /// <summary>Gets or sets the host handler for opening a selected snapshot document.</summary>
  [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public Func<ReportSnapshot, string, bool>? OpenSnapshot { get; set; }
  /// <summary>
  /// Sets the details panel's minimum scroll height to the header height, plus one template row,
  /// plus every visible top-docked sibling, plus any visible horizontal scroll bar inside the grid.
  /// For example, a 30-pixel header, 22-pixel rows and one 100-pixel docked panel give 152. The
  /// panel's size is only assigned when the height differs, and the flag stops nested calls while
  /// it runs.
  /// </summary>
  void UpdateDetailsScrollExtent()
  {
    if (updatingDetailsScroll || IsDisposed || Disposing || values.IsDisposed || split.Panel2.IsDisposed)
      return;
    updatingDetailsScroll = true;
    try
    {
      int height = (values.ColumnHeadersVisible ? values.ColumnHeadersHeight : 0) + values.RowTemplate.Height;
      foreach (Control child in split.Panel2.Controls)
        if (child.Visible && child.Dock == DockStyle.Top)
          height += child.Height;
      foreach (HScrollBar scroll in values.Controls.OfType<HScrollBar>())
        if (scroll.Visible)
          height += scroll.Height;
      if (split.Panel2.AutoScrollMinSize.Height != height)
        split.Panel2.AutoScrollMinSize = new Size(0, height);
    }
    finally { updatingDetailsScroll = false; }
  }

  /// <summary>
  /// Starts the first load only at design time's opposite: when the control is running and becomes
  /// visible for the first time.
  /// </summary>
  protected override async void OnVisibleChanged(EventArgs e)
  {
    base.OnVisibleChanged(e);
    if (!Visible || started || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
      return;
    started = true;
    UpdateRelated();
    await LoadSelectedAsync();
  }

  /// <summary>
  /// Rebuilds the tree from either the live category list or the opened report. Group paths split
  /// on '/' become nested nodes, and a node with the same text at the same level is reused, so
  /// categories in the same group merge. For a report category, a native path supplies the name
  /// (last item) and groups (the rest). Otherwise the collector's spec is used, and failing that
  /// the id is split at its last '/'. For example, an unknown "Components/Display" becomes name
  /// "Display" under group "Components". Leaf nodes carry their id in Tag.
  /// </summary>
  void PopulateTree()
  {
    categories.BeginUpdate();
    categories.Nodes.Clear();
    IEnumerable<(string Id, string Name, IEnumerable<string> Groups)> items = openedReport is null
        ? SystemInformationCollector.Categories.Select(c => (c.Id, c.Name, (IEnumerable<string>)c.Group.Split('/', StringSplitOptions.RemoveEmptyEntries)))
        : openedReport.Categories.Select(c =>
        {
          InformationCategory? spec = SystemInformationCollector.Categories.FirstOrDefault(k => k.Id == c.Category);
          IReadOnlyList<string>? path = c.NativeCategoryPath;
          if (path is { Count: > 0 })
            return (c.Category, path[^1], path.Take(path.Count - 1));
          int separator = c.Category.LastIndexOf('/');
          return (c.Category, spec?.Name ?? (separator < 0 ? c.Category : c.Category[(separator + 1)..]), (spec?.Group ?? (separator < 0 ? Strings.Report : c.Category[..separator])).Split('/', StringSplitOptions.RemoveEmptyEntries));
        });
    if (openedReport is not null)
      items = items.Concat(openedReport.Snapshots.Select(s => ($"snapshot:{s.Id}", s.Name, (IEnumerable<string>)new[] { Strings.Snapshot_Title })));
    // The back panel entry is added in both live and report mode; StringSplitOptions.None keeps
    // empty segments of the group path.
    items = items.Concat(new[] { ("backpanel", Strings.BackPanel_Title, (IEnumerable<string>)Strings.Group_Ports.Split('/', StringSplitOptions.None)) });
    foreach ((string id, string name, IEnumerable<string> groups) in items)
    {
      TreeNodeCollection parent = categories.Nodes;
      foreach (string group in groups)
      {
        TreeNode? node = parent.Cast<TreeNode>().FirstOrDefault(n => n.Text == group);
        if (node is null)
          parent.Add(node = new TreeNode(group));
        parent = node.Nodes;
      }
      parent.Add(new TreeNode(name) { Tag = id });
    }
    // Only top-level groups are expanded; deeper groups stay collapsed.
    foreach (TreeNode group in categories.Nodes)
      group.Expand();
    categories.SelectedNode = FirstCategoryNode(categories.Nodes);
    categories.EndUpdate();
  }

  /// <summary>
  /// Runs one operation at a time with a token linked to the control's lifetime. The Cancel button
  /// is enabled and the refresh, open and save buttons are disabled until it ends. Cancellation
  /// only sets the status text. A missing System.Management assembly gets its own message; other
  /// failures show a generic message and the error dialog. The token source is disposed when the
  /// method returns.
  /// </summary>
  async Task RunAsync(Func<CancellationToken, Task> action)
  {
    if (busy)
    {
      status.Text = Strings.CancelOrWaitForTheRunningQueryFirst;
      return;
    }
    busy = true;
    using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    operation = source;
    cancelButton.Enabled = true;
    refreshButton.Enabled = openButton.Enabled = saveButton.Enabled = false;
    try
    {
      await action(source.Token);
    }
    catch (OperationCanceledException)
    {
      if (!IsDisposed)
        status.Text = Strings.Cancelled;
    }
    catch (Exception ex)
    {
      if (!IsDisposed)
      {
        string message = ex is FileNotFoundException missing && (missing.FileName?.StartsWith("System.Management", StringComparison.OrdinalIgnoreCase) ?? false)
            ? Strings.ManagementDependencyMissing
            : Strings.OperationFailed;
        ShowErrors([message]);
        RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.MSInfo", message, ex);
      }
    }
    finally
    {
      operation = null;
      busy = false;
      // The buttons are touched only if the control still exists, since the action may finish
      // after disposal.
      if (!IsDisposed)
      {
        cancelButton.Enabled = false;
        refreshButton.Enabled = openButton.Enabled = saveButton.Enabled = true;
      }
    }
  }

  /// <summary>
  /// Shows the back panel or display panel for those two ids. Otherwise it builds a table from the
  /// cached result and does nothing if the id is not cached yet. There are four layouts: a native
  /// table as given, grouped property sections, a pivot with one row per object, or a plain
  /// Area/Item/Value list.
  /// </summary>
  private void DisplaySelected()
  {
    SetBackPanelVisible(selectedId == "backpanel");
    SetDisplayConnectionsVisible(selectedId == "display");
    if (selectedId == "backpanel")
    {
      if (backPanelSnapshot is not null)
        DisplayBackPanel();
      return;
    }
    if (selectedId == "display")
    {
      if (displaySnapshot is not null)
        DisplayDisplayConnections(false);
      return;
    }
    InformationResult result;
    if (!cache.TryGetValue(selectedId, out result))
      return;
    InformationRow[] rows = result.Rows.Where(r => Matches(r, search.Text)).ToArray();
    DataTable table = new();
    sectionRows.Clear();
    bool groupedDetails = result.NativeTable is null && PropertyView.UsesGroups(selectedId);
    // These ids and all snapshots use the flat three-column list instead of the per-object pivot.
    bool header = !selectedId.StartsWith("snapshot:", StringComparison.Ordinal) && selectedId is not ("summary" or "environment" or "groups" or "ole" or "wer" or "dma" or "irq" or "conflicts" or "io" or "resourcesmemory");
    if (result.NativeTable is { } native)
    {
      foreach (string column in native.Columns)
        table.Columns.Add(column);
      // A native row is kept when any cell contains the search text; with an empty search that is
      // any row with at least one cell.
      foreach (IReadOnlyList<string> nativeRow in native.Rows.Where(r => r.Any(cell => cell.Contains(search.Text, StringComparison.CurrentCultureIgnoreCase))))
        table.Rows.Add(nativeRow.Cast<object>().ToArray());
    }
    else if (groupedDetails)
    {
      (table, sectionRows) = PropertyView.Build(result, search.Text);
    }
    else if (header && rows.Length > 0)
    {
      // Pivot: one column per distinct property and one row per object, with repeated values
      // joined by "; ". For example, rows (Disk0, Size, 500), (Disk0, Model, X) and (Disk1, Size,
      // 1000) give Disk1 an empty Model cell.
      table.Columns.Add(Strings.Object);
      string[] columns = rows.Select(r => r.Property).Distinct().ToArray();
      foreach (string column in columns)
        table.Columns.Add(column == Strings.Object ? Strings.Property + ": " + Strings.Object : column);
      foreach (IGrouping<string, InformationRow> group in rows.GroupBy(r => r.Object))
        table.Rows.Add([group.Key, .. columns.Select(p => string.Join("; ", group.Where(r => r.Property == p).Select(r => r.Value)))]);
    }
    else
    {
      table.Columns.Add(Strings.Area);
      table.Columns.Add(Strings.Item);
      table.Columns.Add(Strings.Value);
      foreach (InformationRow row in rows)
        table.Rows.Add(row.Object, row.Property, row.Value);
    }
    values.DataSource = table;
    values.DefaultCellStyle.WrapMode = groupedDetails ? DataGridViewTriState.True : DataGridViewTriState.False;
    values.AutoSizeRowsMode = groupedDetails ? DataGridViewAutoSizeRowsMode.DisplayedCells : DataGridViewAutoSizeRowsMode.None;
    // Programmatic sort mode leaves row order to ApplyInformationSort instead of the grid's own
    // header clicks.
    foreach (DataGridViewColumn column in values.Columns)
    {
      column.MinimumWidth = 120;
      column.SortMode = DataGridViewColumnSortMode.Programmatic;
    }
    if (groupedDetails)
    {
      values.Columns[0].FillWeight = 34;
      values.Columns[1].FillWeight = 66;
      foreach (DataGridViewColumn column in values.Columns)
      {
        column.SortMode = DataGridViewColumnSortMode.Programmatic;
        column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
      }
      StyleSections();
      values.AutoResizeRows(DataGridViewAutoSizeRowsMode.DisplayedCells);
    }
    // A three-column table widens its last column; this hits the flat list and also any native
    // table that happens to have three columns.
    if (values.Columns.Count == 3)
      values.Columns[2].FillWeight = 220;
    ApplyInformationSort();
    ShowErrors(result.Errors);
    status.Text = $"{string.Format(Strings.RowsAsOf, table.Rows.Count, result.CollectedAt)}{(openedReport is null ? " · " + Strings.Local : " · " + Strings.Report + ": " + openedReport.Computer)}";
    UpdateOverview(result);
  }
  /// <summary>
  /// Highlights heading rows. Indices past the current row count are skipped.
  /// </summary>
  void StyleSections()
  {
    foreach (int index in sectionRows)
    {
      if (index >= values.Rows.Count)
        continue;
      DataGridViewCellStyle style = values.Rows[index].DefaultCellStyle;
      style.BackColor = selection;
      style.ForeColor = foreground;
      style.Font = heading.Font;
      values.Rows[index].MinimumHeight = 38;
    }
  }

  /// <summary>
  /// An empty term matches every row; otherwise the object, property and value are searched
  /// together, ignoring case.
  /// </summary>
  static bool Matches(InformationRow row, string term) =>
      term.Length == 0 || $"{row.Object} {row.Property} {row.Value}".Contains(term, StringComparison.CurrentCultureIgnoreCase);

  /// <summary>
  /// Builds one Category/Item/Value table across categories, using cached results and collecting
  /// uncached live ones into the cache. In report mode only categories present in the report are
  /// searched. The term and selection are captured first, because RunAsync refuses new work while
  /// busy. After the run, a changed selection is loaded and a changed search text starts a fresh
  /// search.
  /// </summary>
  async Task SearchAllAsync()
  {
    string term = search.Text;
    string requestedCategory = selectedId;
    await RunAsync(async token =>
    {
      DataTable table = new();
      table.Columns.Add(Strings.Category);
      table.Columns.Add(Strings.Item);
      table.Columns.Add(Strings.Value);
      foreach (InformationCategory category in SystemInformationCollector.Categories)
      {
        if (openedReport is not null && !cache.ContainsKey(category.Id))
          continue;
        InformationResult data = cache.TryGetValue(category.Id, out InformationResult? cached) ? cached : await SystemInformationCollector.CollectAsync(category.Id, token);
        cache[category.Id] = data;
        if (category.Service == "Snapshot" && openedReport is not null)
          continue;
        // In report mode with a search term, categories made up only of installed-product rows are
        // left out of the results.
        if (openedReport is not null &&
            data.Rows.All(r => r.Object != Strings.WindowsInstaller && r.Object != Strings.Computer) &&
            term.Length != 0 && data.Rows.All(r => r.Object.StartsWith(Strings.InstalledProduct, StringComparison.Ordinal)))
          continue;
        foreach (InformationRow row in data.Rows.Where(r => Matches(r, term)))
          table.Rows.Add(category.Name, row.Property, row.Value);
      }
      overview.Visible = false;
      values.DataSource = table;
      status.Text = string.Format(Strings.RowsAsOf, table.Rows.Count, DateTimeOffset.Now);
    });
    if (!IsDisposed && !busy && requestedCategory != selectedId)
      await LoadSelectedAsync();
    if (!IsDisposed && !busy && allCategories.Checked && search.Text.Length != 0 && term != search.Text)
      await SearchAllAsync();
  }

  /// <summary>
  /// Layout row 3 holds the diagnostics box; height 0 hides it when there are no errors.
  /// </summary>
  void ShowErrors(IReadOnlyList<string> errors)
  {
    diagnostics.Text = string.Join(Environment.NewLine, errors);
    layout.RowStyles[3].Height = errors.Count == 0 ? 0 : 64;
  }

  /// <summary>
  /// The summary cards are shown only for the summary category, with no search text and no native
  /// table. Find returns the first row whose object starts with the prefix and whose property
  /// matches, or NotAvailable. Memory prefers an installed-RAM row from any object, and falls back
  /// to the computer's physical memory.
  /// </summary>
  void UpdateOverview(InformationResult result)
  {
    string Find(string prefix, string field) => result.Rows.FirstOrDefault(r => r.Object.StartsWith(prefix) && r.Property == field)?.Value ?? Strings.NotAvailable;
    overview.Visible = selectedId == "summary" && search.Text.Length == 0 && result.NativeTable is null;
    if (!overview.Visible)
      return;
    windowsCard.Value = Find(Strings.OperatingSystem, "Name");
    processorCard.Value = Find(Strings.Processor, "Name");
    memoryCard.Value = result.Rows.FirstOrDefault(r => r.Property == Strings.InstalledPhysicalMemoryRAM)?.Value
        ?? Find("Computer", Strings.PhysicalMemory);
    foreach (SummaryCard card in overview.Controls.OfType<SummaryCard>())
      card.AccessibleName = card.Caption + ": " + card.Value;
  }

  /// <summary>
  /// Each details dialog is modal, takes the current palette and is disposed on close.
  /// </summary>
  void ShowCpuDetails()
  {
    using CpuInfoForm form = new();
    form.UseTheme(palette);
    form.ShowDialog(FindForm());
  }

  void ShowMemoryDetails()
  {
    using MemoryInfoForm form = new();
    form.UseTheme(palette);
    form.ShowDialog(FindForm());
  }

  void ShowOperatingSystemDetails()
  {
    using OperatingSystemInfoForm form = new();
    form.UseTheme(palette);
    form.ShowDialog(FindForm());
  }

  /// <summary>
  /// Bad report content shows the corrupt-report message, file or permission errors show the system
  /// message, and any other exception propagates.
  /// </summary>
  void OpenReport()
  {
    using OpenFileDialog dialog = new() { Filter = Strings.Filter_Reports + " (*.cpsinfo;*.nfo)|*.cpsinfo;*.nfo" };
    if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
      return;
    try
    {
      LoadReport(dialog.FileName);
    }
    catch (Exception ex) when (ex is JsonException || ex is System.Xml.XmlException || ex is InvalidDataException or FormatException)
    {
      RendarenMessageBox.Show(FindForm(), Strings.ReportCorrupt, Strings.ReportOpenFailed, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      RendarenMessageBox.Show(FindForm(), ex.Message, Strings.ReportOpenFailed, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  /// <summary>Loads a versioned report and replaces every live category with its snapshot.</summary>
  public void LoadReport(string path)
  {
    // Refused while an operation runs, because that operation writes into the same cache.
    if (busy)
      throw new InvalidOperationException(Strings.ACollectionIsStillRunning);
    // The report and both snapshots are read before any field changes, so a load that throws
    // leaves the view as it was.
    InformationReport report = InformationReport.Load(path);
    BackPanelSnapshot? snapshot = BackPanelSnapshot.FromReport(report);
    DisplaySnapshot? display = DisplaySnapshot.FromReport(report);
    displayGeneration++;
    displayTopologyDirty = false;
    openedReport = report;
    backPanelSnapshot = snapshot;
    displaySnapshot = display;
    cache.Clear();
    UpdateDisplayLiveTimer();
    values.DataSource = null;
    overview.Visible = false;
    ShowErrors([]);
    foreach (InformationResult result in report.Categories)
      cache[result.Category] = result;
    // Starts on the first category the cache enumerates, or summary if the report has none;
    // navigation history is cleared because old ids may not exist in the report.
    selectedId = cache.Keys.FirstOrDefault() ?? "summary";
    back.Clear();
    forward.Clear();
    UpdateNavigation();
    PopulateTree();
    UpdateRelated();
    heading.Text = $"{Strings.Report} · {report.Computer}";
    DisplaySelected();
  }

  /// <summary>
  /// Collects every category again and saves them as a current report, checking for cancellation
  /// between categories. In live mode the fresh results go straight into the cache. In report mode
  /// they go into a separate dictionary, so the opened report's cached data stays as loaded.
  /// </summary>
  async Task SaveReportAsync()
  {
    using SaveFileDialog dialog = new()
    {
      Filter = Strings.Filter_RendarenReport + " (*.cpsinfo)|*.cpsinfo|" + Strings.Filter_Nfo + " (*.nfo)|*.nfo|" + Strings.Filter_Text + " (*.txt)|*.txt",
      FileName = Environment.MachineName,
      DefaultExt = "cpsinfo",
      AddExtension = true
    };
    if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
      return;
    string path = dialog.FileName;
    await RunAsync(async token =>
    {
      Dictionary<string, InformationResult> collected = openedReport is null ? cache : new(StringComparer.OrdinalIgnoreCase);
      foreach (InformationCategory category in SystemInformationCollector.Categories)
      {
        if (token.IsCancellationRequested)
          throw new OperationCanceledException(token);
        collected[category.Id] = await SystemInformationCollector.CollectAsync(category.Id, token);
      }
      await InformationReport.CreateCurrent(collected.Values).SaveAsync(path);
      status.Text = Strings.ReportSaved;
    });
  }

  /// <summary>
  /// Renders the grid as text: a header line, then one line per row, with columns in on-screen
  /// order rather than data order and null cells written as empty text.
  /// </summary>
  string VisibleText(string separator = "\t")
  {
    DataGridViewColumn[] columns = values.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).ToArray();
    System.Text.StringBuilder text = new();
    text.AppendLine(string.Join(separator, columns.Select(c => TextOf(c.HeaderText))));
    foreach (DataGridViewRow row in values.Rows)
      text.AppendLine(string.Join(separator, columns.Select(c => TextOf(Convert.ToString(row.Cells[c.Index].Value) ?? ""))));
    return text.ToString();
  }
}
