/*
 * Collects CPU data through SystemInformationCollector and shows it in three places: a header with
 * name, subtitle and a drawn vendor logo, four summary cards, and three flow panels on the
 * overview tab (identity facts, cache sizes, feature chips). Each load clears and disposes the
 * generated tiles and chips before building new ones, so refreshing does not accumulate controls.
 * A second path runs the external coreinfo tool, fills the topology tab from its records, and
 * merges its feature records into the existing chips. All generated controls share one tooltip
 * component, which is disposed with the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RENDAREN.ExternalTools;
using RENDAREN.SDK;
using RENDAREN.Sysinfo;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public class CpuInfoForm : RendarenDialog, IPaletteAware
{
    /// <summary>
    /// The coreinfo run currently in flight; a new run cancels it, and disposing the form cancels
    /// it too.
    /// </summary>
    private CancellationTokenSource coreinfoOperation;
    private DiagnosticData extendedCpu;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel layout;
    private System.Windows.Forms.Panel heroPanel;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Label subtitleLabel;
    private System.Windows.Forms.PictureBox vendorLogo;
    private System.Windows.Forms.TableLayoutPanel metrics;
    private SummaryCard architectureCard;
    private SummaryCard coresCard;
    private SummaryCard clockCard;
    private SummaryCard cacheCard;
    private RendarenCpuPackage cpuPackage;
    private System.Windows.Forms.TableLayoutPanel body;
    private RendarenTabControl cpuTabs;
    private RendarenResultTable topologyResults;
    private System.Windows.Forms.TabPage overviewPage;
    private System.Windows.Forms.TabPage topologyPage;
    private InfoCard identityCard;
    private InfoCard cacheDetailCard;
    private InfoCard featuresCard;
    private System.Windows.Forms.FlowLayoutPanel identityFlow;
    private System.Windows.Forms.FlowLayoutPanel cacheFlow;
    private System.Windows.Forms.FlowLayoutPanel featuresFlow;
    private System.Windows.Forms.Label identityTitle;
    private System.Windows.Forms.Label cacheTitle;
    private System.Windows.Forms.Label featuresTitle;
    private System.Windows.Forms.Label statusLabel;
    private System.Windows.Forms.FlowLayoutPanel buttonsPanel;
    private RendarenToolbarButton refreshButton;
    private RendarenToolbarButton closeButton;
    /// <summary>
    /// Shared by the package graphic, fact tiles and feature chips, so each tooltip is replaced
    /// rather than duplicated when a control gets a new one.
    /// </summary>
    private readonly ToolTip factTips = new();
    /// <summary>
    /// Created outside InitializeComponent and added in the constructor; the button panel flows
    /// right to left, so being added after close and refresh places it leftmost.
    /// </summary>
    private readonly RendarenToolbarButton coreinfoButton = new() { Name = "coreinfoAdvancedCpu" };

    public CpuInfoForm()
    {
        InitializeComponent();
        topologyResults.Notice = Strings.Coreinfo_Description;
        Disposed += (_, _) => { coreinfoOperation?.Cancel(); factTips.Dispose(); };
        coreinfoButton.Text = Strings.Coreinfo_Inspect;
        buttonsPanel.Controls.Add(coreinfoButton);
        factTips.SetToolTip(cpuPackage, cpuPackage.AccessibleDescription);
        // At design time the form stops here, so the designer never starts data collection or
        // coreinfo.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        refreshButton.Click += async (_, _) => await LoadCpuAsync();
        coreinfoButton.Click += async (_, _) => await InspectCoreinfoAsync();
        Shown += async (_, _) => await LoadCpuAsync();
    }

    private async Task LoadCpuAsync()
    {
        InformationResult result;
        IReadOnlyList<CpuCache> caches;
        try
        {
            // If collection or cache parsing throws, only the status text changes and the previous
            // contents stay on screen.
            result = await SystemInformationCollector.CollectAsync("cpu");
            caches = CpuCache.From(result);
        }
        catch (Exception ex) { statusLabel.Text = ex.Message; return; }

        var cpu = new CpuInfoModel(result, caches);
        CpuPackagePresentation.Apply(cpuPackage, result.Rows, cpu.Name, cpu.Vendor);
        factTips.SetToolTip(cpuPackage, $"{cpuPackage.AccessibleDescription}\r\n{cpu.Architecture} · {cpu.Cores}\r\n{Strings.FreqMax}: {cpu.MaxClock} · {Strings.Voltage} {cpu.VoltageSummary}");
        Text = cpu.Name;
        titleLabel.Text = cpu.Name;
        architectureCard.Value = cpu.Architecture;
        coresCard.Value = cpu.Cores;
        clockCard.Value = cpu.MaxClock;
        cacheCard.Value = cpu.Cache;
        // RowValue yields "–" for a missing row and Mhz keeps "–", so gaps show as dashes; a row
        // value "4200" becomes "4200 MHz".
        subtitleLabel.Text = $@"{cpu.Vendor} · {RowValue($"{Strings.Cpu_Interpretation}-LX", ref result)} {Mhz(RowValue(Strings.Cpu_Powerplan, ref result))} {Strings.Name_Max}";
        SetVendorLogo(RowValue(Strings.Global_ProgramVendorID, ref result), cpu.Manufacturer);
        // Layout is suspended while tiles are rebuilt, so the panel lays out once in
        // ResumeLayout(true) instead of after every add.
        identityFlow.SuspendLayout();
        try
        {
            ClearAndDispose(identityFlow);
            AddFact(identityFlow, Strings.DeviceType, cpu.ProcessorType,
                "CPU, GPU, DSP, VPU, or other processing class");
            AddFact(identityFlow, Strings.Model, cpu.Model, "Host-reported processor model");
            AddFact(identityFlow, Strings.Architecture, cpu.Architecture,
                "CPU instruction-set generation and topology");
            AddFact(identityFlow, Strings.Physical, cpu.Physical,
                "Physical CPU package exposed to the operating system");
            AddFact(identityFlow, Strings.CPU_Family, cpu.Cores);
            // All rows with this property are collapsed into one range, for example several
            // per-core readings into "1.10–1.25 V".
            AddFact(identityFlow, Strings.CoreVoltage,
                FormatVoltages(result.Rows.Where(r => r.Property == Strings.CoreVoltage).Select(r => r.Value)));
            AddFact(identityFlow, "VID",
                FormatVoltages(result.Rows.Where(r => r.Property == "VID").Select(r => r.Value)));
            AddFact(identityFlow, Strings.Interface, cpu.Interface, "Processor socket or slot");
        }
        finally { identityFlow.ResumeLayout(true); }

        cacheFlow.SuspendLayout();
        try
        {
            ClearAndDispose(cacheFlow);
            // Prefers the level 1 data cache; otherwise takes the lowest-level cache of any type,
            // and only an empty cache list gives null and a dash.
            var levelOne = caches.FirstOrDefault(c => c.Level == 1 && c.Type == CacheType.Data)
                ?? caches.MinBy(c => c.Level);
            AddFact(cacheFlow, Strings.Name_L1, levelOne is null ? "–" : FormatCache(levelOne.SizeKib),
                "Fastest cache, closest to each processing core");
            // A level with no cache passes null, which FormatCache returns unchanged as the tile
            // value.
            AddFact(cacheFlow, Strings.Name_L2,
                FormatCache(caches.FirstOrDefault(c => c.Level == 2)?.SizeKib),
                "Cache shared by a core cluster; cycle timing is not exposed");
            AddFact(cacheFlow, Strings.Name_L3, FormatCache(caches.FirstOrDefault(c => c.Level == 3)?.SizeKib),
                "Last-level cache shared by all cores");
            AddFact(cacheFlow, Strings.Name_L4, FormatCache(caches.FirstOrDefault(c => c.Level == 4)?.SizeKib),
                null);
        }
        finally { cacheFlow.ResumeLayout(true); }

        featuresFlow.SuspendLayout();
        try
        {
            ClearAndDispose(featuresFlow);
            // With no "flag" row (case-insensitive), a single muted "not available" chip is shown
            // instead of the fixed list.
            if (result.Rows.All(r => !string.Equals(r.Property, "flag", StringComparison.OrdinalIgnoreCase)))
                AddFeature(Strings.NotAvailable, false);
            else
            {
                // Every token from all flag rows, split on commas and spaces and de-duplicated
                // case-insensitively; "avx2, AVX2 sse3" gives {avx2, sse3}.
                var unknown = new HashSet<string>(
                    result.Rows.Where(r => string.Equals(r.Property, "flag", StringComparison.OrdinalIgnoreCase))
                          .SelectMany(r => r.Value.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)),
                    StringComparer.OrdinalIgnoreCase);
                // The fixed list always comes first, each chip coloured by Cpu.Supports; removing
                // a name from the set keeps a matching raw flag from appearing twice.
                foreach (var feature in new[] {
                    "SSE4.2", "AVX", "AVX2", "AVX-512", "AVX512BW", "AVX512DQ", "FMA", "BMI1", "BMI2",
                    "POPCNT", "LZCNT", "AESNI", "SHA", "EM64T", "NX", "Virtualization", "IOMMU",
                    "Turbo", "Hyper-Threading", ".NET acceleration" })
                {
                    var supported = Cpu.Supports(result, feature);
                    AddFeature(feature, supported);
                    unknown.Remove(feature);
                }
                // Remaining raw flags are appended alphabetically as supported chips, since
                // AddFeature defaults to true.
                foreach (var feature in unknown.Order(StringComparer.OrdinalIgnoreCase)) AddFeature(feature);
                if (featuresFlow.Controls.Count == 0) AddFeature(Strings.NotAvailable, false);
            }
        }
        finally { featuresFlow.ResumeLayout(true); }
        statusLabel.Text = string.Format(Strings.Cpu_Details, DateTime.Now);
    }

    /// <summary>
    /// A click cancels any earlier run; that run's OperationCanceledException is then swallowed,
    /// other errors become the notice, and the finally block re-enables the button only if no newer
    /// run has replaced this one.
    /// </summary>
    private async Task InspectCoreinfoAsync()
    {
        coreinfoOperation?.Cancel();
        var operation = coreinfoOperation = new CancellationTokenSource();
        coreinfoButton.Enabled = false;
        topologyResults.Notice = Strings.Coreinfo_Starting;
        try
        {
            // Output is parsed by DiagnosticDataAdapters; a null result or one with zero records
            // ends with the no-usable-output notice.
            var result = await ExternalToolRunner.RunAsync(new ExternalToolRequest("coreinfo", "-accepteula -nobanner -c -f -g -l -n", Timeout: TimeSpan.FromSeconds(30)), operation.Token);
            if (DiagnosticDataAdapters.Read(result) is not { Records.Count: > 0 } diagnostic) { topologyResults.Notice = Strings.Coreinfo_NoUsableOutput; return; }
            PresentCpuTopology(diagnostic);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        catch (Exception ex) { topologyResults.Notice = ex.Message; }
        finally { if (coreinfoOperation == operation) { coreinfoOperation = null; coreinfoButton.Enabled = true; } }
    }

    /// <summary>
    /// Stores the data, updates the feature chips, fills the result table and switches to the
    /// topology tab at index 1.
    /// </summary>
    internal void PresentCpuTopology(DiagnosticData data)
    {
        extendedCpu = data;
        MergeExtendedFeatures(data);
        RendarenDiagnosticResults.Present(topologyResults, data);
        cpuTabs.SelectedIndex = 1;
    }

    private void MergeExtendedFeatures(DiagnosticData data)
    {
        featuresFlow.SuspendLayout();
        try
        {
            foreach (var record in data.Records)
            {
                // Records without a boolean "supported" value are skipped.
                if (!record.Values.TryGetValue("supported", out var raw) || raw is not bool supported) continue;
                var feature = (string)record.Values["feature"];
                // Matches chips by their text, case-insensitively; with no match a new chip is
                // appended and read back as the last control. An existing chip keeps its colour,
                // and only its tooltip reports the coreinfo value.
                var existing = featuresFlow.Controls.Cast<Control>()
                    .FirstOrDefault(c => c.Text.Equals(feature, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    AddFeature(feature, supported);
                    existing = featuresFlow.Controls[^1];
                }
                factTips.SetToolTip(existing, $"{feature}: {supported}\r\n{record.Values["description"]}\r\n{data.Source} {data.Version} · {data.CapturedAtUtc:g}");
            }
        }
        finally { featuresFlow.ResumeLayout(true); }
    }

    /// <summary>
    /// Strips " V", parses in the current culture, and drops unparsable, non-finite and
    /// non-positive readings; none left gives "–", equal values give one number.
    /// </summary>
    internal static string FormatVoltages(IEnumerable<string> readings)
    {
        var values = readings.Select(s => float.TryParse(s.Replace(" V", ""), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture, out var value) ? value : float.NaN)
            .Where(v => float.IsFinite(v) && v > 0).ToArray();
        if (values.Length == 0) return "–";
        var min = values.Min(); var max = values.Max();
        return min == max ? $"{min:N2} V" : $"{min:N2}–{max:N2} V";
    }

    /// <summary>
    /// The tooltip is "caption: value" plus the explanation on a new line, and it is set on each
    /// child too, so hovering the tile's inner labels shows it as well.
    /// </summary>
    private void AddFact(FlowLayoutPanel target, string caption, string value, string? explanation = null)
    {
        var tile = new CpuFactTile
        {
            Caption = caption, Value = value, Width = GetFactWidth(target, caption, value),
            Height = this.LogicalToDeviceUnits(44), BackColor = Palette.Raised, ForeColor = ForeColor,
        };
        target.Controls.Add(tile);
        tile.BackColor = Palette.Raised;
        var tip = caption + ": " + value + (explanation is null ? "" : Environment.NewLine + explanation);
        factTips.SetToolTip(tile, tip);
        foreach (Control child in tile.Controls) factTips.SetToolTip(child, tip);
    }

    /// <summary>
    /// Takes the wider of the upper-cased caption at 7 pt and the value at 9.5 pt, adds 24 logical
    /// pixels, clamps to 104–300, then caps at the panel's usable width (itself at least 104). At
    /// 100% scale a 150 px measure gives 174; with 160 px usable it gives 160.
    /// </summary>
    private static int GetFactWidth(FlowLayoutPanel target, string caption, string value)
    {
        int P(int logical) => target.LogicalToDeviceUnits(logical);
        using var small = new Font("Segoe UI Semibold", 7.0f);
        using var big = new Font("Segoe UI Semibold", 9.5f);
        var measured = Math.Max(
            TextRenderer.MeasureText(caption.ToUpperInvariant(), small).Width,
            TextRenderer.MeasureText(value, big).Width);
        var maximum = Math.Max(P(104), target.ClientSize.Width - target.Padding.Horizontal - P(8));
        return Math.Min(Math.Clamp(measured + P(24), P(104), P(300)), maximum);
    }

    private void AddFeature(string text, bool supported = true)
    {
        // Unsupported chips use the muted status colour on a transparent background. Each chip
        // owns its own Font, which ClearAndDispose releases later.
        var label = new Label
        {
            AutoSize = true, Text = text,
            Margin = new Padding(0, 0, this.LogicalToDeviceUnits(7), this.LogicalToDeviceUnits(7)),
            Padding = new Padding(this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(4), this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(4)),
            Font = new Font("Segoe UI Semibold", 8.0f),
            ForeColor = supported ? ForeColor : statusLabel.ForeColor,
            BackColor = supported ? Palette.Selection : Color.Transparent,
        };
        featuresFlow.Controls.Add(label);
    }

    /// <summary>
    /// Fonts are captured while the controls are still parented, so an inherited font equals the
    /// panel's font and is skipped. Only fonts of Label controls that differ from it, the ones
    /// AddFeature creates, are disposed.
    /// </summary>
    private static void ClearAndDispose(FlowLayoutPanel flow)
    {
        var removed = flow.Controls.Cast<Control>().Select(c => (Control: c, Font: c.Font)).ToArray();
        flow.Controls.Clear();
        foreach (var (control, font) in removed)
        {
            control.Dispose();
            if (control is Label && !ReferenceEquals(font, flow.Font)) font.Dispose();
        }
    }

    /// <summary>
    /// Non-numeric input, null included, is returned as is; 512 gives "512 KiB", 1536 gives "1536
    /// KiB" because it is not a whole MiB, and 32768 gives "32 MiB".
    /// </summary>
    private static string FormatCache(string? kib)
    {
        if (!long.TryParse(kib, out var value)) return kib;
        if (value < 1024 || value % 1024 != 0) return $"{value} KiB";
        return $"{value / 1024} MiB";
    }

    /// <summary>
    /// Uses the first row whose property matches exactly; no row or a null value gives "–".
    /// </summary>
    private static string RowValue(string property, ref InformationResult result) =>
        result.Rows.FirstOrDefault(row => row.Property == property)?.Value ?? "–";
    private static string Mhz(string value) => value == "–" || value.Contains(Strings.NotAvailable, StringComparison.OrdinalIgnoreCase) ? "–" : value + " MHz";

    /// <summary>
    /// Checks the upper-cased vendor ID plus manufacturer for AMD, Intel, Qualcomm, then ARM in
    /// that order, and otherwise falls back to the manufacturer text. The old image is disposed
    /// before being replaced; a blank label leaves no image. Text is drawn in the current
    /// ForeColor, 13 pt when longer than 8 characters and 22 pt otherwise.
    /// </summary>
    private void SetVendorLogo(string vendorId, string manufacturer)
    {
        var source = (vendorId + " " + manufacturer).ToUpperInvariant();
        var label = source.Contains("AMD") ? "AMD" : source.Contains("INTEL") ? "intel" :
            source.Contains("QUALCOMM") ? "Qualcomm" : source.Contains("ARM") ? "ARM" : manufacturer;
        vendorLogo.Image?.Dispose();
        if (string.IsNullOrWhiteSpace(label)) { vendorLogo.Image = null; return; }
        var bitmap = new Bitmap(150, 64);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        using var font = new Font("Segoe UI Semibold", label.Length > 8 ? 13.0f : 22.0f, FontStyle.Bold);
        TextRenderer.DrawText(graphics, label, font,
            new Rectangle(0, 0, bitmap.Width, bitmap.Height), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        vendorLogo.Image = bitmap;
    }

    /// <summary>
    /// Flow panels are made transparent so the card backgrounds show through. The vendor logo and
    /// tiles built earlier keep the colours they were created with until the next load.
    /// </summary>
    public void ApplyPalette(ThemePalette palette)
    {
        var surface = palette.Surface; var text = palette.Text; var muted = palette.Muted;
        BackColor = surface; ForeColor = text;
        layout.BackColor = surface; heroPanel.BackColor = surface; metrics.BackColor = surface; body.BackColor = surface;
        identityFlow.BackColor = cacheFlow.BackColor = featuresFlow.BackColor = Color.Transparent;
        buttonsPanel.BackColor = surface;
        titleLabel.ForeColor = text; subtitleLabel.ForeColor = muted; statusLabel.ForeColor = muted;
        identityTitle.ForeColor = text; cacheTitle.ForeColor = text; featuresTitle.ForeColor = text;
        topologyResults.ApplyPalette(palette);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Five rows: header 82, cards 80, tabs filling the rest, status 26, buttons auto-sized. The
    /// overview body is a 2×2 grid with identity and cache on the left (58%) and package and
    /// features on the right (42%). Resources are applied last and supply the section titles that
    /// SetupSection leaves empty.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(CpuInfoForm));
        components = new System.ComponentModel.Container();
        layout = new System.Windows.Forms.TableLayoutPanel();
        heroPanel = new System.Windows.Forms.Panel();
        titleLabel = new System.Windows.Forms.Label();
        subtitleLabel = new System.Windows.Forms.Label();
        vendorLogo = new PictureBox();
        metrics = new System.Windows.Forms.TableLayoutPanel();
        architectureCard = new SummaryCard();
        coresCard = new SummaryCard();
        clockCard = new SummaryCard();
        cacheCard = new SummaryCard();
        cpuPackage = new RendarenCpuPackage();
        cpuTabs = new RendarenTabControl();
        topologyResults = new RendarenResultTable();
        overviewPage = new TabPage();
        topologyPage = new TabPage();
        body = new System.Windows.Forms.TableLayoutPanel();
        identityCard = new InfoCard();
        cacheDetailCard = new InfoCard();
        featuresCard = new InfoCard();
        identityFlow = new System.Windows.Forms.FlowLayoutPanel();
        cacheFlow = new System.Windows.Forms.FlowLayoutPanel();
        featuresFlow = new System.Windows.Forms.FlowLayoutPanel();
        identityTitle = new System.Windows.Forms.Label();
        cacheTitle = new System.Windows.Forms.Label();
        featuresTitle = new System.Windows.Forms.Label();
        statusLabel = new System.Windows.Forms.Label();
        buttonsPanel = new System.Windows.Forms.FlowLayoutPanel();
        refreshButton = new RendarenToolbarButton();
        closeButton = new RendarenToolbarButton();
        ((System.ComponentModel.ISupportInitialize)vendorLogo).BeginInit();
        layout.SuspendLayout(); heroPanel.SuspendLayout(); metrics.SuspendLayout(); body.SuspendLayout();
        identityCard.SuspendLayout(); cacheDetailCard.SuspendLayout(); featuresCard.SuspendLayout(); buttonsPanel.SuspendLayout(); SuspendLayout();
        layout.ColumnCount = 1; layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        layout.Dock = System.Windows.Forms.DockStyle.Fill; layout.Padding = new System.Windows.Forms.Padding(20);
        layout.RowCount = 5;
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 82F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 80F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        heroPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        titleLabel.AutoSize = true; titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 18F);
        titleLabel.Location = new System.Drawing.Point(2, 4);
        subtitleLabel.AutoEllipsis = true; subtitleLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
        subtitleLabel.Location = new System.Drawing.Point(5, 48); subtitleLabel.Size = new System.Drawing.Size(560, 24);
        vendorLogo.Dock = System.Windows.Forms.DockStyle.Right; vendorLogo.Size = new System.Drawing.Size(145, 68);
        vendorLogo.SizeMode = PictureBoxSizeMode.Zoom;
        heroPanel.Controls.Add(vendorLogo); heroPanel.Controls.Add(subtitleLabel); heroPanel.Controls.Add(titleLabel);
        metrics.ColumnCount = 4; metrics.Dock = System.Windows.Forms.DockStyle.Fill;
        metrics.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
        metrics.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        metrics.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        metrics.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        metrics.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        architectureCard.Icon = LineIcon.Cpu; architectureCard.Dock = System.Windows.Forms.DockStyle.Fill;
        architectureCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        coresCard.Icon = LineIcon.Cpu; coresCard.Dock = System.Windows.Forms.DockStyle.Fill;
        coresCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        clockCard.Icon = LineIcon.Clock; clockCard.Dock = System.Windows.Forms.DockStyle.Fill;
        clockCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        cacheCard.Icon = LineIcon.Storage; cacheCard.Dock = System.Windows.Forms.DockStyle.Fill; cacheCard.Margin = new System.Windows.Forms.Padding(0);
        metrics.Controls.Add(architectureCard, 0, 0); metrics.Controls.Add(coresCard, 1, 0);
        metrics.Controls.Add(clockCard, 2, 0); metrics.Controls.Add(cacheCard, 3, 0);
        body.ColumnCount = 2;
        body.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 58F));
        body.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 42F));
        body.RowCount = 2;
        body.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 55F));
        body.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 45F));
        body.Dock = System.Windows.Forms.DockStyle.Fill;
        SetupSection(identityCard, identityTitle, identityFlow, "");
        SetupSection(cacheDetailCard, cacheTitle, cacheFlow, "");
        SetupSection(featuresCard, featuresTitle, featuresFlow, "");
        identityCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 8);
        cacheDetailCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0); featuresCard.Margin = new System.Windows.Forms.Padding(0);
        body.Controls.Add(identityCard, 0, 0); body.Controls.Add(cacheDetailCard, 0, 1);
        cpuPackage.Dock = System.Windows.Forms.DockStyle.Fill;
        cpuPackage.Name = "cpuPackage";
        cpuPackage.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        body.Controls.Add(cpuPackage, 1, 0); body.Controls.Add(featuresCard, 1, 1);
        statusLabel.Dock = System.Windows.Forms.DockStyle.Fill; statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        buttonsPanel.Dock = System.Windows.Forms.DockStyle.Fill; buttonsPanel.AutoSize = true; buttonsPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        buttonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft; buttonsPanel.WrapContents = false;
        refreshButton.AutoSize = true; closeButton.AutoSize = true; closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        buttonsPanel.Controls.Add(closeButton); buttonsPanel.Controls.Add(refreshButton);
        cpuTabs.Name = "cpuInformationTabs";
        cpuTabs.Dock = DockStyle.Fill; topologyResults.Name = "cpuTopologyResults"; topologyResults.Dock = DockStyle.Fill;
        overviewPage.Text = Strings.Cpu_Overview; topologyPage.Text = Strings.Cpu_Assignment;
        overviewPage.Controls.Add(body); topologyPage.Controls.Add(topologyResults);
        cpuTabs.TabPages.AddRange(new[] { overviewPage, topologyPage });
        layout.Controls.Add(heroPanel, 0, 0); layout.Controls.Add(metrics, 0, 1); layout.Controls.Add(cpuTabs, 0, 2);
        layout.Controls.Add(statusLabel, 0, 3); layout.Controls.Add(buttonsPanel, 0, 4);
        CancelButton = closeButton; AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F); AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(900, 700);
        Controls.Add(layout); MinimumSize = new System.Drawing.Size(820, 650);
        Name = "CpuInfoForm"; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        ((System.ComponentModel.ISupportInitialize)vendorLogo).EndInit();
        resources.ApplyResources(architectureCard, "architectureCard"); resources.ApplyResources(cacheCard, "cacheCard"); resources.ApplyResources(cacheTitle, "cacheTitle");
        resources.ApplyResources(clockCard, "clockCard"); resources.ApplyResources(closeButton, "closeButton"); resources.ApplyResources(coresCard, "coresCard");
        resources.ApplyResources(featuresTitle, "featuresTitle"); resources.ApplyResources(identityTitle, "identityTitle"); resources.ApplyResources(refreshButton, "refreshButton");
        resources.ApplyResources(titleLabel, "titleLabel"); resources.ApplyResources(this, "$this");
        layout.ResumeLayout(false); heroPanel.ResumeLayout(false); heroPanel.PerformLayout(); metrics.ResumeLayout(false); body.ResumeLayout(false);
        identityCard.ResumeLayout(false); identityCard.PerformLayout(); cacheDetailCard.ResumeLayout(false); cacheDetailCard.PerformLayout();
        featuresCard.ResumeLayout(false); featuresCard.PerformLayout(); buttonsPanel.ResumeLayout(false); buttonsPanel.PerformLayout(); ResumeLayout(false);
    }

    /// <summary>
    /// The 42-pixel top padding reserves room for the absolutely placed title. The title is added
    /// after the docked flow and brought to front so the flow does not cover it.
    /// </summary>
    private static void SetupSection(InfoCard card, Label title, FlowLayoutPanel flow, string text)
    {
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(16, 42, 16, 12);
        title.AutoSize = true;
        title.Font = new Font("Segoe UI Semibold", 11f);
        title.Location = new Point(16, 13);
        title.Text = text;
        title.BackColor = Color.Transparent;
        flow.Dock = DockStyle.Fill;
        flow.AutoScroll = true;
        flow.WrapContents = true;
        flow.Padding = new Padding(0);
        flow.AutoSize = false;
        card.Controls.Add(flow);
        card.Controls.Add(title);
        title.BringToFront();
    }
}
