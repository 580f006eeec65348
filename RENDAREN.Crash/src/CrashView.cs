/*
 * A WinForms control lists crash dump files, analyses the selected one in the background and shows
 * the resulting report across overview, stack, module, code and evidence tabs. Dumps enter the
 * shared entries list only through AddDump, which the open dialog, the one-time discovery on first
 * visibility and the triage capture all call. Selecting a row pulls any earlier result from the
 * path-keyed reports cache, and ShowReport rebuilds every tab from the current report. Analysis
 * and triage capture each hold their CancellationTokenSource in a field while they run, and
 * IsRunning, the disabled toolbar and the cancel button all read those fields.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using RENDAREN.ExternalTools;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Crash;

public class CrashView : UserControl, IPaletteAware
{
    /// <summary>
    /// An embedded view supplies its title through its own tab, so the
    /// standalone heading row is hidden and collapsed to give the inspector its space.
    /// </summary>
    public void UseEmbeddedLayout()
    {
        // Suspending layout lets the table recalculate once, when ResumeLayout runs with
        // performLayout true, instead of after each of the property changes.
        layout.SuspendLayout();
        heading.Visible = false;
        // Hiding the label alone would still leave its 46-pixel absolute row reserved, so the row
        // itself is set to an absolute height of zero to give that space back.
        layout.RowStyles[0].SizeType = SizeType.Absolute;
        layout.RowStyles[0].Height = 0;
        layout.ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// True while either an analysis or a triage capture holds its cancellation source; each task
    /// clears its own field in its finally block.
    /// </summary>
    public bool IsRunning => operation != null || triageOperation != null;

    /// <summary>
    /// Created here rather than in InitializeComponent; the constructor inserts it into the toolbar
    /// and wires its click handler.
    /// </summary>
    readonly RendarenToolbarButton captureTriage = new() { Name = "captureTriage" };
    /// <summary>
    /// Bound to the dumps grid, so additions appear at once; AddDump stores full paths and skips
    /// paths already present, compared case-insensitively.
    /// </summary>
    readonly BindingList<DumpEntry> entries = [];
    /// <summary>
    /// Finished analyses keyed by dump path, compared case-insensitively like every other path
    /// match here, so returning to an analysed dump shows its report without running it again.
    /// </summary>
    readonly Dictionary<string, CrashReport> reports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One theme context shared by all toolbar buttons; ApplyPalette updates it in place, so the
    /// buttons follow the palette without being given a new context.
    /// </summary>
    readonly ThemeContext buttonTheme = new(ThemePalette.Light);
    /// <summary>
    /// Each is non-null only while its task runs; the cancel button cancels whichever one is set.
    /// </summary>
    CancellationTokenSource? operation, triageOperation;
    /// <summary>
    /// The report currently on screen; null when the selected dump has no cached result or while
    /// its analysis is running.
    /// </summary>
    CrashReport? report;
    /// <summary>
    /// Set by ApplyPalette and read by the modules CellFormatting handler, so a palette change
    /// colours module rows on their next repaint.
    /// </summary>
    Color addressHighlight, stackHighlight;
    /// <summary>
    /// Makes automatic discovery run only the first time the control becomes visible.
    /// </summary>
    bool discovered;

    TableLayoutPanel layout;
    TableLayoutPanel overview;
    FlowLayoutPanel toolbar;
    RendarenToolbarButton open;
    RendarenToolbarButton discover;
    RendarenToolbarButton analyze;
    RendarenToolbarButton cancel;
    RendarenToolbarButton export;
    CheckBox symbols;
    Label status;
    Label heading;
    SplitContainer split;
    DataGridView dumps;
    DataGridView properties;
    DataGridView stack;
    DataGridView modules;
    DataGridView code;
    DataGridViewTextBoxColumn dumpNameColumn;
    DataGridViewTextBoxColumn dumpSizeColumn;
    DataGridViewTextBoxColumn dumpDateColumn;
    DataGridViewTextBoxColumn dumpPathColumn;
    DataGridViewTextBoxColumn propertyNameColumn;
    DataGridViewTextBoxColumn propertyValueColumn;
    DataGridViewTextBoxColumn stackNumberColumn;
    DataGridViewTextBoxColumn stackAddressColumn;
    DataGridViewTextBoxColumn stackReturnColumn;
    DataGridViewTextBoxColumn stackCallColumn;
    DataGridViewTextBoxColumn moduleNameColumn;
    DataGridViewTextBoxColumn moduleStartColumn;
    DataGridViewTextBoxColumn moduleEndColumn;
    DataGridViewTextBoxColumn moduleSymbolsColumn;
    DataGridViewTextBoxColumn moduleEvidenceColumn;
    DataGridViewTextBoxColumn codeAddressColumn;
    DataGridViewTextBoxColumn codeAssemblyColumn;
    TabPage overviewPage;
    TabPage stackPage;
    TabPage modulesPage;
    TabPage codePage;
    TabPage evidencePage;
    BlueScreenPreview preview;
    TextBox warnings;
    TextBox evidence;
    TextBox moduleSearch;
    RendarenTabControl tabs;

    public CrashView()
    {
        InitializeComponent();
        // The callback returns the height the layout needs: 400 logical units for the split,
        // scaled to device pixels, plus its margins and the layout padding. It then adds each
        // other visible row, using the fixed height rounded up for absolute rows and the control's
        // preferred height at the current width plus its margin for the rest. Rows that are
        // absolute at zero height are skipped; at 96 DPI a standalone view adds 46 for the heading
        // and 38 for the status row.
        DpiLayout.PreserveContentHeight(this, layout, () =>
            this.LogicalToDeviceUnits(400) + split.Margin.Vertical + layout.Padding.Vertical
            + layout.Controls.Cast<Control>()
                .Where(control => control != split && control.Visible
                    && (layout.RowStyles[layout.GetRow(control)].SizeType != SizeType.Absolute
                        || layout.RowStyles[layout.GetRow(control)].Height != 0))
                .Select(control => layout.RowStyles[layout.GetRow(control)].SizeType == SizeType.Absolute
                    ? (int)Math.Ceiling(layout.RowStyles[layout.GetRow(control)].Height)
                    : control.GetPreferredSize(new(Math.Max(1, layout.Width - control.Margin.Horizontal), 0)).Height
                        + control.Margin.Vertical).Sum());
        // Every resize passes the minimums 100 and 280 to FitSplitMinimums again, so they are
        // fitted to the split's new size.
        split.SizeChanged += (_, _) => DpiLayout.FitSplitMinimums(split, 100, 280);
        // In the designer only the controls built by InitializeComponent are needed, so copying,
        // sorting keys, binding, handlers and theme loading are all skipped.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        foreach (var grid in new[] { dumps, properties, stack, modules, code }) GridCopy.Attach(grid);
        // Each call pairs a displayed column property with another property of the row type: Date
        // with Modified and Size with Bytes for dumps, and the address texts with Start and End
        // for modules.
        GridSorting.SetKey(dumps, nameof(DumpEntry.Date), nameof(DumpEntry.Modified));
        GridSorting.SetKey(dumps, nameof(DumpEntry.Size), nameof(DumpEntry.Bytes));
        GridSorting.SetKey(modules, nameof(CrashModule.StartAddress), nameof(CrashModule.Start));
        GridSorting.SetKey(modules, nameof(CrashModule.EndAddress), nameof(CrashModule.End));
        dumps.DataSource = entries;
        open.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            { Filter = $"{Strings.Open_Filter} (*.dmp;*.mdmp)|*.dmp;*.mdmp|{Strings.Open_AllFiles}|*.*", Multiselect = true };
            // Every chosen file goes through AddDump, which skips duplicates and selects each path
            // in turn, so the last file chosen ends up as the current row.
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) foreach (var path in dialog.FileNames) AddDump(path);
        };
        discover.Click += (_, _) => Discover();
        analyze.Click += async (_, _) => await AnalyzeSelectedAsync();
        captureTriage.Text = Strings.Triage_Action;
        captureTriage.Enabled = true;
        toolbar.Controls.Add(captureTriage);
        // Index 2 places the triage button after open and discover and before analyze, since
        // InitializeComponent added open, discover, analyze, cancel, export and symbols in that
        // order.
        toolbar.Controls.SetChildIndex(captureTriage, 2);
        captureTriage.Click += async (_, _) => await CaptureTriageAsync();
        cancel.Enabled = false;
        cancel.Click += (_, _) =>
        {
            // The button is disabled at once so repeated clicks do nothing while the running task
            // winds down; the task re-enables the controls in its finally block.
            operation?.Cancel(); triageOperation?.Cancel(); cancel.Enabled = false; status.Text = Strings.Status_Cancelling;
        };
        export.Click += (_, _) => Export();
        dumps.CurrentCellChanged += (_, _) => SelectionChanged();
        moduleSearch.TextChanged += (_, _) => FilterModules();
        modules.CellFormatting += (_, e) =>
        {
            // Header rows have a negative index, and rows without a bound module keep their
            // default colours.
            if (e.RowIndex < 0 || modules.Rows[e.RowIndex].DataBoundItem is not CrashModule module) return;
            // Trigger-module and faulting-address rows get the address colour and stack-address
            // rows the stack colour; every other kind keeps the grid default.
            if (module.Kind is ModuleEvidence.TriggerModule or ModuleEvidence.FaultingAddress) e.CellStyle.BackColor = addressHighlight;
            else if (module.Kind == ModuleEvidence.StackAddress) e.CellStyle.BackColor = stackHighlight;
        };
        // The palette is applied last so that every control, including the triage button inserted
        // above, receives its colours.
        ApplyPalette(ThemeResolver.LoadActive());
    }

    public void AddDump(string path)
    {
        try
        {
            // A full path makes duplicate checks and later selection compare like with like; a
            // relative path is resolved against the current directory.
            var file = new FileInfo(Path.GetFullPath(path));
            // FileNotFoundException is an IOException, so a missing file reaches the same catch,
            // status text and dialog as any other open failure.
            if (!file.Exists) throw new FileNotFoundException(Strings.Dump_Missing, path);
            // An existing entry is kept as it was, so its size and date are not refreshed.
            if (!entries.Any(e => e.Path.Equals(file.FullName, StringComparison.OrdinalIgnoreCase)))
                entries.Add(new(file.FullName, file.Length, file.LastWriteTime));
            // The dump becomes the current row whether it was new or already listed, which raises
            // SelectionChanged and ShowReport.
            SelectDump(file.FullName);
            // While a task runs the status shows its progress; triage capture calls AddDump before
            // it clears its own field, so the dump count does not overwrite the capture status.
            if (!IsRunning) status.Text = string.Format(Strings.Status_Dumps, entries.Count);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            status.Text = Strings.Status_OpenFailed;
            RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.Crash", Strings.Status_OpenFailed, exception);
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // The flag is set before Discover runs, so later visibility changes never start a second
        // automatic scan.
        if (!Visible || discovered || LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        discovered = true;
        Discover();
    }

    public async Task AnalyzeSelectedAsync()
    {
        // Does nothing while either task is running or when no dump row is current.
        if (operation != null || triageOperation != null || dumps.CurrentRow?.DataBoundItem is not DumpEntry entry) return;
        using var cancellation = new CancellationTokenSource();
        // The worker receives only the linked token, which fires on a user cancel or after three
        // minutes; the catch block checks the two sources to tell which one fired.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, deadline.Token);
        // The field is set before the first await, so IsRunning and the identity check in Progress
        // refer to this run.
        operation = cancellation;
        open.Enabled = discover.Enabled = analyze.Enabled = dumps.Enabled = symbols.Enabled = captureTriage.Enabled = export.Enabled = false;
        cancel.Enabled = true;
        report = null;
        // The cached result is removed before the run starts, so a failed or cancelled run leaves
        // the dump with no report, and ShowReport then shows empty tabs.
        reports.Remove(entry.Path);
        ShowReport();
        status.Text = symbols.Checked ? Strings.Status_AnalyzingSymbols : Strings.Status_Analyzing;
        tabs.SelectedTab = evidencePage;
        var log = new StringBuilder();
        var elapsed = Stopwatch.StartNew();
        var phase = status.Text;
        // Messages are dropped after disposal, after cancellation, or once the operation field no
        // longer holds this run's source. Each accepted message is written to the log kept for the
        // report and to the evidence box as a line such as "[01:05] message".
        void Progress(string message)
        {
            if (IsDisposed || !ReferenceEquals(operation, cancellation) || linked.IsCancellationRequested) return;
            phase = message;
            var line = $"[{elapsed.Elapsed:mm\\:ss}] {message}\r\n";
            log.Append(line);
            evidence.AppendText(line);
            status.Text = string.Format(Strings.Status_Progress, elapsed.Elapsed.ToString("mm\\:ss"), phase);
        }
        Progress(phase);
        // Progress<T> captures the UI synchronization context when it is created here, so reports
        // from the worker run Progress on the UI thread.
        var progress = new Progress<string>(Progress);
        // The WinForms timer ticks on the UI thread once a second and refreshes the elapsed time
        // with the last phase, even while the worker reports nothing.
        using var heartbeat = new System.Windows.Forms.Timer { Interval = 1000 };
        heartbeat.Tick += (_, _) =>
        {
            if (!linked.IsCancellationRequested)
                status.Text = string.Format(Strings.Status_Progress, elapsed.Elapsed.ToString("mm\\:ss"), phase);
        };
        heartbeat.Start();
        try
        {
            // The worker's result is copied with the log collected so far and the capture data of
            // the dump entry.
            var result = await CrashWorker.AnalyzeAsync(entry.Path, symbols.Checked, linked.Token, progress) with { AnalysisLog = log.ToString(), Capture = entry.Capture };
            // When the control was disposed during the await, nothing is stored or shown, but
            // finally still clears the operation field.
            if (IsDisposed) return;
            reports[entry.Path] = result;
            report = result;
            ShowReport();
            tabs.SelectedTab = overviewPage;
            status.Text = string.Format(Strings.Status_Analyzed, result.Stack.Count, result.Modules.Count, result.Instructions.Count);
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                // The run counts as timed out only when the deadline fired and the user did not
                // cancel; if both fired, it reports a cancel.
                status.Text = deadline.IsCancellationRequested && !cancellation.IsCancellationRequested ? Strings.Status_TimedOut : Strings.Status_Cancelled;
                evidence.AppendText(status.Text + "\r\n");
            }
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                status.Text = Strings.Status_Failed;
                evidence.AppendText(exception.Message + "\r\n");
                warnings.Text = Strings.TechnicalDetails_Available;
                // The detailed diagnostic belongs in its dedicated dialog and
                // evidence tab; the standard dialog keeps expected failures
                // concise instead of popping the raw exception message twice.
                // While it pumps messages, no progress or heartbeat of this run may overwrite the status.
                heartbeat.Stop();
                operation = null;
                RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.Crash", Strings.Status_Failed, exception);
            }
        }
        finally
        {
            // Cleared on every path, which ends IsRunning for this run and lets a new analysis
            // start.
            operation = null;
            if (!IsDisposed)
            {
                open.Enabled = discover.Enabled = analyze.Enabled = dumps.Enabled = symbols.Enabled = true;
                captureTriage.Enabled = true;
                cancel.Enabled = false;
                // Export is enabled only when a report exists, which after this method means the
                // run succeeded.
                export.Enabled = report != null;
            }
        }
    }

    async Task CaptureTriageAsync()
    {
        // The using block disposes the dialog on every return path, including the early ones.
        var dialog = new ProcDumpCaptureDialog();
        using (dialog)
        {
            // Stops when the dialog is not confirmed or supplies no request.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Request is not { } request) return;
            using var save = new SaveFileDialog
            {
                Title = Strings.Triage_SaveTitle,
                Filter = $"{Strings.Dump_Filter} (*.dmp)|*.dmp",
                FileName = request.DefaultFileName
            };
            if (save.ShowDialog(FindForm()) != DialogResult.OK) return;
            using var cancellation = new CancellationTokenSource();
            // Holding the source in the field lets the cancel button and IsRunning see the
            // capture.
            triageOperation = cancellation;
            open.Enabled = discover.Enabled = analyze.Enabled = dumps.Enabled = symbols.Enabled = captureTriage.Enabled = export.Enabled = false;
            cancel.Enabled = true;
            status.Text = Strings.Triage_Capturing;
            try
            {
                var result = await CrashTriageCaptureRunner.CaptureAsync(save.FileName, request, messages =>
                    status.Text = string.Format(Strings.Status_TriageProgress, messages.LastOrDefault()), cancellation.Token);
                AddDump(result.OutputPath);
                // When the capture reports an Unknown category, the classification fields fall
                // back to the entry's own process values, and Summary falls back only when it is
                // also empty. SessionId is always cleared and Confirmation replaced with a new
                // object.
                if (entries.FirstOrDefault(entry => entry.Path.Equals(result.OutputPath, StringComparison.OrdinalIgnoreCase)) is { } added)
                    added.Capture = result.Capture with
                    {
                        Category = result.Capture.Category == ProcessDumpCategory.Unknown ? added.ProcessCategory : result.Capture.Category,
                        Confidence = result.Capture.Category == ProcessDumpCategory.Unknown ? added.ProcessConfidence : result.Capture.Confidence,
                        ConfidenceScore = result.Capture.Category == ProcessDumpCategory.Unknown ? added.ProcessConfidenceScore : result.Capture.ConfidenceScore,
                        Summary = result.Capture.Category == ProcessDumpCategory.Unknown && string.IsNullOrEmpty(result.Capture.Summary) ? added.ProcessClassification : result.Capture.Summary,
                        Evidence = result.Capture.Category == ProcessDumpCategory.Unknown ? added.ProcessEvidence : result.Capture.Evidence,
                        SessionId = string.Empty,
                        Confirmation = new()
                    };
                status.Text = Strings.Status_TriageSaved;
            }
            catch (OperationCanceledException)
            {
                status.Text = Strings.Triage_Cancelled;
            }
            catch (Exception exception)
            {
                status.Text = Strings.Triage_Failed;
                RendarenErrorDialog.Show(this, Strings.Triage_Title, Strings.Triage_Failed, exception);
            }
            finally
            {
                // Cleared on every outcome; the controls are re-enabled only while the control
                // still exists.
                triageOperation = null;
                if (!IsDisposed)
                {
                    open.Enabled = discover.Enabled = analyze.Enabled = dumps.Enabled = symbols.Enabled = captureTriage.Enabled = true;
                    cancel.Enabled = false;
                    export.Enabled = report != null;
                }
            }
        }
    }

    /// <summary>
    /// Scans the known dump folders and the configured full memory dump, adds the files newest
    /// first, then restores the row that was current before.
    /// </summary>
    void Discover()
    {
        // Counts folder roots that threw while being read, for the partial-result status.
        int inaccessible = 0;
        var found = new List<FileInfo>();
        // Distinct compares whole tuples with ordinal string equality, so two roots that differ
        // only in letter case are both scanned; AddDump still skips the duplicate files.
        foreach (var root in DumpFolders().Distinct())
        {
            try
            {
                if (!Directory.Exists(root.Path)) continue;
                // Only .dmp and .mdmp files are kept, at most 500 per root. Enumeration is lazy
                // and runs inside AddRange, so errors raised during it are also caught below;
                // IgnoreInaccessible skips unreadable subfolders, and the depth limit matters only
                // for recursive roots.
                found.AddRange(Directory.EnumerateFiles(root.Path, "*.*", new EnumerationOptions
                {
                    RecurseSubdirectories = root.Recurse,
                    IgnoreInaccessible = true,
                    MaxRecursionDepth = 2
                }).Where(path => path.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".mdmp", StringComparison.OrdinalIgnoreCase)).Take(500).Select(path => new FileInfo(path)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                inaccessible++;
            }
        }
        // The crash-control registry value, when set, names the full memory dump with environment
        // variables expanded; otherwise MEMORY.DMP in the Windows folder is checked.
        var configured = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl", "DumpFile", null) as string;
        var memory = configured is { Length: > 0 } ? Environment.ExpandEnvironmentVariables(configured)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "MEMORY.DMP");
        if (File.Exists(memory)) found.Add(new FileInfo(memory));
        // The current path is saved before the loop, because each AddDump call moves the
        // selection.
        var selection = dumps.CurrentRow?.DataBoundItem is DumpEntry current ? current.Path : null;
        // Newest-first order applies only to newly added files, since entries already listed keep
        // their place.
        foreach (var file in found.OrderByDescending(file => file.LastWriteTime)) AddDump(file.FullName);
        // A null selection, when nothing was current, selects the first row.
        SelectDump(selection);
        // A partial result takes priority over the empty and found messages.
        status.Text = inaccessible > 0 ? string.Format(Strings.Status_DiscoveredPartial, entries.Count, inaccessible)
            : entries.Count == 0 ? Strings.Status_NoDumps : string.Format(Strings.Status_Discovered, entries.Count);
    }

    void SelectDump(string? path)
    {
        // A null path matches the first row; when no row matches, the current cell stays as it
        // was.
        if (dumps.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => path is null || (row.DataBoundItem is DumpEntry entry && entry.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) is { } row)
            dumps.CurrentCell = row.Cells[0];
    }

    void SelectionChanged()
    {
        // Takes the cached report for the selected dump, or null when there is none, before the
        // tabs are rebuilt.
        report = dumps.CurrentRow?.DataBoundItem is DumpEntry entry && reports.TryGetValue(entry.Path, out var value) ? value : null;
        ShowReport();
    }

    void ShowReport()
    {
        // Every pane is cleared and export disabled first, so a null report leaves the tabs empty
        // apart from any capture rows added below.
        properties.Rows.Clear(); stack.DataSource = null; code.DataSource = null; evidence.Clear(); warnings.Clear(); export.Enabled = false;
        preview.StopCode = null;
        preview.Text = Strings.Preview_Empty;
        if (report is { } current)
        {
            // Kernel dumps show their title as a stop code in the preview; process dumps show a
            // text summary instead.
            if (current.Kernel) preview.StopCode = current.Title;
            else preview.Text = Strings.Preview_Application + "\r\n\r\n" + current.Title + "\r\n" + current.Code;
            properties.Rows.Add("Dump", current.DumpPath);
            properties.Rows.Add(Strings.Property_Type, current.Kernel ? Strings.Type_Kernel : Strings.Type_Process);
            properties.Rows.Add("Code", current.Code);
            properties.Rows.Add(Strings.Property_Parameters, current.Parameters);
            properties.Rows.Add(Strings.Property_Time, current.CrashTime);
            properties.Rows.Add(Strings.Property_ExceptionAddress, current.ExceptionAddress);
            properties.Rows.Add(Strings.Property_Context, current.Context);
            if (current.Kernel) properties.Rows.Add(Strings.Property_Explanation, current.Explanation);
            // The stack and code grids are bound to new lists copied from the report, so the
            // bindings do not share the report's own lists.
            stack.DataSource = new BindingList<StackFrame>([.. current.Stack]);
            code.DataSource = new BindingList<Instruction>([.. current.Instructions]);
            warnings.Text = current.Kernel ? current.Explanation + "\r\n\r\n" + current.Warning : current.Warning;
            // Evidence joins the non-blank sections with blank lines; the address section lists
            // only modules whose kind is not Loaded.
            evidence.Text = string.Join("\r\n\r\n", new[] { current.AnalysisLog, current.DumpPath + "\r\n" + current.Title + " · " + current.Code + "\r\n" + current.Parameters, current.Explanation, Strings.Details_AddressEvidence + "\r\n" + string.Join("\r\n", current.Modules.Where(m => m.Kind != ModuleEvidence.Loaded).Select(m => $"{m.Name}: {m.Evidence} · {m.StartAddress}–{m.EndAddress} · {m.Symbols}")), current.Warning, current.RawOutput }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // Export stays disabled while any task runs, even when a report is shown.
            export.Enabled = !IsRunning;
            stackPage.Text = $"{Strings.Page_Stack} ({current.Stack.Count})";
            modulesPage.Text = $"{Strings.Page_Modules} ({current.Modules.Count})";
        }
        else { stackPage.Text = Strings.Page_Stack; modulesPage.Text = Strings.Page_Modules; }
        // Falls back to the selected entry's capture, so a captured dump that has not been
        // analysed still shows its capture rows.
        var processCapture = report?.Capture ?? (dumps.CurrentRow?.DataBoundItem as DumpEntry)?.Capture;
        if (processCapture is not null)
        {
            properties.Rows.Add(Strings.Capture_SourceLabel, $"Microsoft ProcDump {processCapture.ToolVersion}");
            properties.Rows.Add("PID", processCapture.ProcessId);
            properties.Rows.Add(Strings.Capture_TimeLabel, processCapture.CapturedAtUtc.ToLocalTime().ToString("G"));
        }
        FilterModules();
    }

    /// <summary>
    /// Case-insensitive substring match on name, evidence, symbols and start address; an empty
    /// search matches every module, and with no report the grid is bound to an empty list.
    /// </summary>
    void FilterModules() => modules.DataSource = new BindingList<CrashModule>((report?.Modules ?? [])
        .Where(module => $"{module.Name} {module.Evidence} {module.Symbols} {module.StartAddress}".Contains(moduleSearch.Text, StringComparison.OrdinalIgnoreCase)).ToList());

    void Export()
    {
        if (report == null) return;
        // The default file name keeps the dump's base name, so "app.dmp" is offered as
        // "app.cpscrash".
        using var dialog = new SaveFileDialog { Filter = $"{Strings.Export_Filter} (*.cpscrash)|*.cpscrash", FileName = Path.GetFileNameWithoutExtension(report.DumpPath) + ".cpscrash" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Only I/O and access errors show the export dialog; serialisation errors reach the
        // caller.
        try { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { RendarenErrorDialog.Show(FindForm(), Strings.Export_Title, Strings.Export_Failed, exception); }
    }

    /// <summary>
    /// Returns the expanded value only when it is a non-empty string; a missing key or value, or a
    /// non-string value, gives null so callers fall back to a default folder.
    /// </summary>
    internal static string? Registry(string key, string name) => Microsoft.Win32.Registry.GetValue(key, name, null) is string value && value.Length > 0 ? Environment.ExpandEnvironmentVariables(value) : null;
    /// <summary>
    /// Yields six roots: the minidump folder and the local dumps folder, scanned without recursion,
    /// then the archive and queue error-reporting folders under both common and local application
    /// data, scanned recursively.
    /// </summary>
    static IEnumerable<(string Path, bool Recurse)> DumpFolders()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return (Registry(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl", "MinidumpDir") ?? Path.Combine(windows, "Minidump"), false);
        yield return (Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps", "DumpFolder") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"), false);
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
            foreach (var child in new[] { "ReportArchive", "ReportQueue" }) yield return (Path.Combine(root, "Microsoft", "Windows", "WER", child), true);
    }

    public void ApplyPalette(ThemePalette palette)
    {
        var surface = palette.Surface; var text = palette.Text; var selection = palette.Selection; var border = palette.Border; var evidence = palette.Header;
        // Changing these fields does not repaint the grid; the module highlight colours are read
        // in CellFormatting on the next paint.
        addressHighlight = evidence; stackHighlight = selection;
        // Sets surface and text colours on every descendant control recursively, including the tab
        // pages and text boxes.
        void Paint(Control control)
        {
            control.BackColor = surface; control.ForeColor = text;
            foreach (Control child in control.Controls) Paint(child);
        }
        Paint(this);
        foreach (var grid in new[] { dumps, properties, stack, modules, code })
        {
            // Header visual styles are turned off because the column header colours set below
            // would otherwise be ignored.
            grid.BackgroundColor = surface; grid.EnableHeadersVisualStyles = false; grid.BorderStyle = BorderStyle.None; grid.ShowCellToolTips = false; grid.DefaultCellStyle.BackColor = surface; grid.DefaultCellStyle.ForeColor = text;
            grid.DefaultCellStyle.SelectionBackColor = selection; grid.DefaultCellStyle.SelectionForeColor = text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = evidence; grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = evidence; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
            grid.GridColor = border;
        }
        buttonTheme.Apply(palette);
        // Button borders take the grid colour that was just set from the palette border.
        foreach (var button in new[] { open, discover, analyze, cancel, export, captureTriage }) { button.FlatAppearance.BorderColor = dumps.GridColor; button.ThemeContext = buttonTheme; }
        // The tab control is invalidated so its headers repaint with the new palette.
        tabs.Invalidate();
    }
    /// <summary>
    /// Cancels any running task; their continuations check IsDisposed before touching controls.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { operation?.Cancel(); triageOperation?.Cancel(); } base.Dispose(disposing); }

    /// <summary>
    /// The attribute tells nullable analysis that the listed fields are assigned once
    /// InitializeComponent returns, so the constructor can use them without warnings.
    /// </summary>
    [MemberNotNull(nameof(dumpNameColumn), nameof(dumpSizeColumn), nameof(dumpDateColumn), nameof(dumpPathColumn), nameof(propertyNameColumn), nameof(propertyValueColumn), nameof(stackNumberColumn), nameof(stackAddressColumn), nameof(stackReturnColumn), nameof(stackCallColumn), nameof(moduleNameColumn), nameof(moduleStartColumn), nameof(moduleEndColumn), nameof(moduleSymbolsColumn), nameof(moduleEvidenceColumn), nameof(codeAddressColumn), nameof(codeAssemblyColumn), nameof(tabs))]
    void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(CrashView));
        var wrapStyle = new DataGridViewCellStyle();
        layout = new TableLayoutPanel();
        heading = new Label();
        toolbar = new FlowLayoutPanel();
        open = new RendarenToolbarButton();
        discover = new RendarenToolbarButton();
        analyze = new RendarenToolbarButton();
        cancel = new RendarenToolbarButton();
        export = new RendarenToolbarButton();
        symbols = new CheckBox();
        split = new SplitContainer();
        dumps = new DataGridView();
        dumpNameColumn = new DataGridViewTextBoxColumn();
        dumpSizeColumn = new DataGridViewTextBoxColumn();
        dumpDateColumn = new DataGridViewTextBoxColumn();
        dumpPathColumn = new DataGridViewTextBoxColumn();
        tabs = new RendarenTabControl();
        overviewPage = new TabPage();
        overview = new TableLayoutPanel();
        preview = new BlueScreenPreview();
        properties = new DataGridView();
        propertyNameColumn = new DataGridViewTextBoxColumn();
        propertyValueColumn = new DataGridViewTextBoxColumn();
        warnings = new TextBox();
        stackPage = new TabPage();
        stack = new DataGridView();
        stackNumberColumn = new DataGridViewTextBoxColumn();
        stackAddressColumn = new DataGridViewTextBoxColumn();
        stackReturnColumn = new DataGridViewTextBoxColumn();
        stackCallColumn = new DataGridViewTextBoxColumn();
        modulesPage = new TabPage();
        modules = new DataGridView();
        moduleNameColumn = new DataGridViewTextBoxColumn();
        moduleStartColumn = new DataGridViewTextBoxColumn();
        moduleEndColumn = new DataGridViewTextBoxColumn();
        moduleSymbolsColumn = new DataGridViewTextBoxColumn();
        moduleEvidenceColumn = new DataGridViewTextBoxColumn();
        moduleSearch = new TextBox();
        codePage = new TabPage();
        code = new DataGridView();
        codeAddressColumn = new DataGridViewTextBoxColumn();
        codeAssemblyColumn = new DataGridViewTextBoxColumn();
        evidencePage = new TabPage();
        evidence = new TextBox();
        status = new Label();
        layout.SuspendLayout();
        toolbar.SuspendLayout();
        ((ISupportInitialize)split).BeginInit();
        split.Panel1.SuspendLayout();
        split.Panel2.SuspendLayout();
        split.SuspendLayout();
        ((ISupportInitialize)dumps).BeginInit();
        tabs.SuspendLayout();
        overviewPage.SuspendLayout();
        overview.SuspendLayout();
        ((ISupportInitialize)properties).BeginInit();
        stackPage.SuspendLayout();
        ((ISupportInitialize)stack).BeginInit();
        modulesPage.SuspendLayout();
        ((ISupportInitialize)modules).BeginInit();
        codePage.SuspendLayout();
        ((ISupportInitialize)code).BeginInit();
        evidencePage.SuspendLayout();
        SuspendLayout();
        // layout
        layout.ColumnCount = 1;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.Controls.Add(heading, 0, 0);
        layout.Controls.Add(toolbar, 0, 1);
        layout.Controls.Add(split, 0, 2);
        layout.Controls.Add(status, 0, 3);
        layout.Dock = DockStyle.Fill;
        layout.Location = new Point(0, 0);
        layout.Name = "layout";
        layout.RowCount = 4;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        layout.Size = new Size(1120, 740);
        layout.TabIndex = 0;
        // heading
        heading.Dock = DockStyle.Fill;
        heading.Font = new Font("Segoe UI Semibold", 18F);
        heading.Location = new Point(3, 0);
        heading.Name = "heading";
        heading.Padding = new Padding(8);
        heading.Size = new Size(1114, 46);
        heading.TabIndex = 0;
        resources.ApplyResources(heading, "heading");
        // toolbar
        toolbar.AutoScroll = true;
        toolbar.AutoSize = true;
        toolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        toolbar.Controls.Add(open);
        toolbar.Controls.Add(discover);
        toolbar.Controls.Add(analyze);
        toolbar.Controls.Add(cancel);
        toolbar.Controls.Add(export);
        toolbar.Controls.Add(symbols);
        toolbar.Dock = DockStyle.Fill;
        toolbar.Location = new Point(3, 49);
        toolbar.Name = "toolbar";
        toolbar.Size = new Size(1114, 66);
        toolbar.TabIndex = 1;
        // open
        open.Location = new Point(3, 3);
        open.Name = "open";
        open.Size = new Size(135, 30);
        open.TabIndex = 0;
        resources.ApplyResources(open, "open");
        // discover
        discover.Location = new Point(144, 3);
        discover.Name = "discover";
        discover.Size = new Size(125, 30);
        discover.TabIndex = 1;
        resources.ApplyResources(discover, "discover");
        // analyze
        analyze.Location = new Point(275, 3);
        analyze.Name = "analyze";
        analyze.Size = new Size(115, 30);
        analyze.TabIndex = 2;
        resources.ApplyResources(analyze, "analyze");
        // cancel
        cancel.Location = new Point(396, 3);
        cancel.Name = "cancel";
        cancel.Size = new Size(105, 30);
        cancel.TabIndex = 3;
        resources.ApplyResources(cancel, "cancel");
        // export
        export.Location = new Point(507, 3);
        export.Name = "export";
        export.Size = new Size(155, 30);
        export.TabIndex = 4;
        resources.ApplyResources(export, "export");
        // symbols
        symbols.AutoSize = true;
        symbols.Location = new Point(668, 3);
        symbols.Name = "symbols";
        symbols.Padding = new Padding(6);
        symbols.Size = new Size(254, 35);
        symbols.TabIndex = 5;
        resources.ApplyResources(symbols, "symbols");
        // split
        split.Dock = DockStyle.Fill;
        split.Location = new Point(3, 121);
        split.Name = "split";
        split.Orientation = Orientation.Horizontal;
        split.Panel1.Controls.Add(dumps);
        split.Panel2.Controls.Add(tabs);
        split.Size = new Size(1114, 578);
        split.SplitterDistance = 134;
        split.TabIndex = 2;
        // dumps
        dumps.AllowUserToAddRows = false;
        dumps.AllowUserToDeleteRows = false;
        dumps.AutoGenerateColumns = false;
        dumps.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dumps.Columns.AddRange(new DataGridViewColumn[] { dumpNameColumn, dumpSizeColumn, dumpDateColumn, dumpPathColumn });
        dumps.Dock = DockStyle.Fill;
        dumps.Location = new Point(0, 0);
        dumps.MultiSelect = false;
        dumps.Name = "dumps";
        dumps.ReadOnly = true;
        dumps.RowHeadersVisible = false;
        dumps.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dumps.Size = new Size(1114, 134);
        dumps.TabIndex = 0;
        // dumpNameColumn
        dumpNameColumn.DataPropertyName = "Name";
        dumpNameColumn.FillWeight = 40F;
        resources.ApplyResources(dumpNameColumn, "dumpNameColumn");
        dumpNameColumn.Name = "dumpNameColumn";
        dumpNameColumn.ReadOnly = true;
        // dumpSizeColumn
        dumpSizeColumn.DataPropertyName = "Size";
        dumpSizeColumn.FillWeight = 15F;
        resources.ApplyResources(dumpSizeColumn, "dumpSizeColumn");
        dumpSizeColumn.Name = "dumpSizeColumn";
        dumpSizeColumn.ReadOnly = true;
        // dumpDateColumn
        dumpDateColumn.DataPropertyName = "Date";
        dumpDateColumn.FillWeight = 35F;
        resources.ApplyResources(dumpDateColumn, "dumpDateColumn");
        dumpDateColumn.Name = "dumpDateColumn";
        dumpDateColumn.ReadOnly = true;
        // dumpPathColumn
        dumpPathColumn.DataPropertyName = "Path";
        dumpPathColumn.FillWeight = 65F;
        resources.ApplyResources(dumpPathColumn, "dumpPathColumn");
        dumpPathColumn.Name = "dumpPathColumn";
        dumpPathColumn.ReadOnly = true;
        // tabs
        tabs.Controls.Add(overviewPage);
        tabs.Controls.Add(stackPage);
        tabs.Controls.Add(modulesPage);
        tabs.Controls.Add(codePage);
        tabs.Controls.Add(evidencePage);
        tabs.Dock = DockStyle.Fill;
        tabs.Location = new Point(0, 0);
        tabs.Name = "tabs";
        tabs.SelectedIndex = 0;
        tabs.Size = new Size(1114, 440);
        tabs.TabIndex = 0;
        // overviewPage
        overviewPage.Controls.Add(overview);
        overviewPage.Location = new Point(4, 26);
        overviewPage.Name = "overviewPage";
        overviewPage.Size = new Size(1106, 410);
        overviewPage.TabIndex = 0;
        resources.ApplyResources(overviewPage, "overviewPage");
        // overview
        overview.ColumnCount = 2;
        overview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
        overview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
        overview.Controls.Add(preview, 0, 0);
        overview.Controls.Add(properties, 1, 0);
        overview.Controls.Add(warnings, 0, 1);
        overview.Dock = DockStyle.Fill;
        overview.Location = new Point(0, 0);
        overview.Name = "overview";
        overview.RowCount = 2;
        overview.RowStyles.Add(new RowStyle(SizeType.Percent, 70F));
        overview.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
        overview.Size = new Size(1106, 410);
        overview.TabIndex = 0;
        // preview
        preview.Dock = DockStyle.Fill;
        preview.Font = new Font("Segoe UI", 12F);
        preview.Location = new Point(3, 3);
        preview.Name = "preview";
        preview.Size = new Size(524, 281);
        preview.StopCode = null;
        preview.TabIndex = 0;
        resources.ApplyResources(preview, "preview");
        // properties
        properties.AllowUserToAddRows = false;
        properties.AllowUserToDeleteRows = false;
        properties.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        properties.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        properties.Columns.AddRange(new DataGridViewColumn[] { propertyNameColumn, propertyValueColumn });
        properties.Dock = DockStyle.Fill;
        properties.Location = new Point(533, 3);
        properties.Name = "properties";
        properties.ReadOnly = true;
        properties.RowHeadersVisible = false;
        properties.Size = new Size(570, 281);
        properties.TabIndex = 1;
        // propertyNameColumn
        propertyNameColumn.FillWeight = 35F;
        resources.ApplyResources(propertyNameColumn, "propertyNameColumn");
        propertyNameColumn.Name = "propertyNameColumn";
        propertyNameColumn.ReadOnly = true;
        // propertyValueColumn
        wrapStyle.WrapMode = DataGridViewTriState.True;
        propertyValueColumn.DefaultCellStyle = wrapStyle;
        propertyValueColumn.FillWeight = 65F;
        resources.ApplyResources(propertyValueColumn, "propertyValueColumn");
        propertyValueColumn.Name = "propertyValueColumn";
        propertyValueColumn.ReadOnly = true;
        // warnings
        warnings.BorderStyle = BorderStyle.None;
        overview.SetColumnSpan(warnings, 2);
        warnings.Dock = DockStyle.Fill;
        warnings.Location = new Point(3, 290);
        warnings.Multiline = true;
        warnings.Name = "warnings";
        warnings.ReadOnly = true;
        warnings.ScrollBars = ScrollBars.Vertical;
        warnings.Size = new Size(1100, 117);
        warnings.TabIndex = 2;
        // stackPage
        stackPage.Controls.Add(stack);
        stackPage.Location = new Point(4, 26);
        stackPage.Name = "stackPage";
        stackPage.Size = new Size(1106, 410);
        stackPage.TabIndex = 1;
        resources.ApplyResources(stackPage, "stackPage");
        // stack
        stack.AllowUserToAddRows = false;
        stack.AllowUserToDeleteRows = false;
        stack.AutoGenerateColumns = false;
        stack.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        stack.Columns.AddRange(new DataGridViewColumn[] { stackNumberColumn, stackAddressColumn, stackReturnColumn, stackCallColumn });
        stack.Dock = DockStyle.Fill;
        stack.Location = new Point(0, 0);
        stack.Name = "stack";
        stack.ReadOnly = true;
        stack.RowHeadersVisible = false;
        stack.Size = new Size(1106, 410);
        stack.TabIndex = 0;
        // stackNumberColumn
        stackNumberColumn.DataPropertyName = "Number";
        stackNumberColumn.FillWeight = 8F;
        stackNumberColumn.HeaderText = "#";
        stackNumberColumn.Name = "stackNumberColumn";
        stackNumberColumn.ReadOnly = true;
        // stackAddressColumn
        stackAddressColumn.DataPropertyName = "StackAddress";
        stackAddressColumn.FillWeight = 35F;
        resources.ApplyResources(stackAddressColumn, "stackAddressColumn");
        stackAddressColumn.Name = "stackAddressColumn";
        stackAddressColumn.ReadOnly = true;
        // stackReturnColumn
        stackReturnColumn.DataPropertyName = "ReturnAddress";
        stackReturnColumn.FillWeight = 35F;
        resources.ApplyResources(stackReturnColumn, "stackReturnColumn");
        stackReturnColumn.Name = "stackReturnColumn";
        stackReturnColumn.ReadOnly = true;
        // stackCallColumn
        stackCallColumn.DataPropertyName = "CallSite";
        stackCallColumn.FillWeight = 80F;
        resources.ApplyResources(stackCallColumn, "stackCallColumn");
        stackCallColumn.Name = "stackCallColumn";
        stackCallColumn.ReadOnly = true;
        // modulesPage
        modulesPage.Controls.Add(modules);
        modulesPage.Controls.Add(moduleSearch);
        modulesPage.Location = new Point(4, 26);
        modulesPage.Name = "modulesPage";
        modulesPage.Size = new Size(1106, 410);
        modulesPage.TabIndex = 2;
        resources.ApplyResources(modulesPage, "modulesPage");
        // modules
        modules.AllowUserToAddRows = false;
        modules.AllowUserToDeleteRows = false;
        modules.AutoGenerateColumns = false;
        modules.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        modules.Columns.AddRange(new DataGridViewColumn[] { moduleNameColumn, moduleStartColumn, moduleEndColumn, moduleSymbolsColumn, moduleEvidenceColumn });
        modules.Dock = DockStyle.Fill;
        modules.Location = new Point(0, 25);
        modules.Name = "modules";
        modules.ReadOnly = true;
        modules.RowHeadersVisible = false;
        modules.Size = new Size(1106, 385);
        modules.TabIndex = 0;
        // moduleNameColumn
        moduleNameColumn.DataPropertyName = "Name";
        moduleNameColumn.FillWeight = 35F;
        resources.ApplyResources(moduleNameColumn, "moduleNameColumn");
        moduleNameColumn.Name = "moduleNameColumn";
        moduleNameColumn.ReadOnly = true;
        // moduleStartColumn
        moduleStartColumn.DataPropertyName = "StartAddress";
        moduleStartColumn.FillWeight = 35F;
        resources.ApplyResources(moduleStartColumn, "moduleStartColumn");
        moduleStartColumn.Name = "moduleStartColumn";
        moduleStartColumn.ReadOnly = true;
        // moduleEndColumn
        moduleEndColumn.DataPropertyName = "EndAddress";
        moduleEndColumn.FillWeight = 35F;
        resources.ApplyResources(moduleEndColumn, "moduleEndColumn");
        moduleEndColumn.Name = "moduleEndColumn";
        moduleEndColumn.ReadOnly = true;
        // moduleSymbolsColumn
        moduleSymbolsColumn.DataPropertyName = "Symbols";
        moduleSymbolsColumn.FillWeight = 30F;
        resources.ApplyResources(moduleSymbolsColumn, "moduleSymbolsColumn");
        moduleSymbolsColumn.Name = "moduleSymbolsColumn";
        moduleSymbolsColumn.ReadOnly = true;
        // moduleEvidenceColumn
        moduleEvidenceColumn.DataPropertyName = "Evidence";
        moduleEvidenceColumn.FillWeight = 60F;
        resources.ApplyResources(moduleEvidenceColumn, "moduleEvidenceColumn");
        moduleEvidenceColumn.Name = "moduleEvidenceColumn";
        moduleEvidenceColumn.ReadOnly = true;
        // moduleSearch
        moduleSearch.Dock = DockStyle.Top;
        moduleSearch.Location = new Point(0, 0);
        moduleSearch.Name = "moduleSearch";
        resources.ApplyResources(moduleSearch, "moduleSearch");
        moduleSearch.Size = new Size(1106, 25);
        moduleSearch.TabIndex = 1;
        // codePage
        codePage.Controls.Add(code);
        codePage.Location = new Point(4, 26);
        codePage.Name = "codePage";
        codePage.Size = new Size(1106, 410);
        codePage.TabIndex = 3;
        resources.ApplyResources(codePage, "codePage");
        // code
        code.AllowUserToAddRows = false;
        code.AllowUserToDeleteRows = false;
        code.AutoGenerateColumns = false;
        code.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        code.Columns.AddRange(new DataGridViewColumn[] { codeAddressColumn, codeAssemblyColumn });
        code.Dock = DockStyle.Fill;
        code.Location = new Point(0, 0);
        code.Name = "code";
        code.ReadOnly = true;
        code.RowHeadersVisible = false;
        code.Size = new Size(1106, 410);
        code.TabIndex = 0;
        // codeAddressColumn
        codeAddressColumn.DataPropertyName = "Address";
        codeAddressColumn.FillWeight = 30F;
        resources.ApplyResources(codeAddressColumn, "codeAddressColumn");
        codeAddressColumn.Name = "codeAddressColumn";
        codeAddressColumn.ReadOnly = true;
        // codeAssemblyColumn
        codeAssemblyColumn.DataPropertyName = "Assembly";
        resources.ApplyResources(codeAssemblyColumn, "codeAssemblyColumn");
        codeAssemblyColumn.Name = "codeAssemblyColumn";
        codeAssemblyColumn.ReadOnly = true;
        // evidencePage
        evidencePage.Controls.Add(evidence);
        evidencePage.Location = new Point(4, 26);
        evidencePage.Name = "evidencePage";
        evidencePage.Size = new Size(1106, 410);
        evidencePage.TabIndex = 4;
        resources.ApplyResources(evidencePage, "evidencePage");
        // evidence
        evidence.BorderStyle = BorderStyle.None;
        evidence.Dock = DockStyle.Fill;
        evidence.Location = new Point(0, 0);
        evidence.Multiline = true;
        evidence.Name = "evidence";
        evidence.ReadOnly = true;
        evidence.ScrollBars = ScrollBars.Vertical;
        evidence.Size = new Size(1106, 410);
        evidence.TabIndex = 0;
        // status
        status.Dock = DockStyle.Fill;
        status.AutoEllipsis = true;
        status.Location = new Point(3, 702);
        status.Name = "status";
        status.Padding = new Padding(8);
        status.Size = new Size(1114, 38);
        status.TabIndex = 3;
        resources.ApplyResources(status, "status");
        // CrashView
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(layout);
        Font = new Font("Segoe UI", 10F);
        Name = "CrashView";
        Size = new Size(1120, 740);
        layout.ResumeLayout(false);
        toolbar.ResumeLayout(false);
        toolbar.PerformLayout();
        split.Panel1.ResumeLayout(false);
        split.Panel2.ResumeLayout(false);
        ((ISupportInitialize)split).EndInit();
        split.ResumeLayout(false);
        ((ISupportInitialize)dumps).EndInit();
        tabs.ResumeLayout(false);
        overviewPage.ResumeLayout(false);
        overview.ResumeLayout(false);
        overview.PerformLayout();
        ((ISupportInitialize)properties).EndInit();
        stackPage.ResumeLayout(false);
        ((ISupportInitialize)stack).EndInit();
        modulesPage.ResumeLayout(false);
        modulesPage.PerformLayout();
        ((ISupportInitialize)modules).EndInit();
        codePage.ResumeLayout(false);
        ((ISupportInitialize)code).EndInit();
        evidencePage.ResumeLayout(false);
        evidencePage.PerformLayout();
        ResumeLayout(false);
    }
}
