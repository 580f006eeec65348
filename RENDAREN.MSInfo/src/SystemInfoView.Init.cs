/*
 * Sets up the view and provides small helpers for the tree and for report snapshots. The
 * constructor builds the designer controls first, then the navigation, the sorting, the
 * display-connections frame and the back-panel frame, all of which attach to those controls. It
 * then installs the default display-capture delegates, subscribes the event handlers, adds a
 * history button and fills the category tree. The helpers turn grid text into single lines, find a
 * category node to start from, and flatten snapshot JSON into path-named rows.
 */
using System.Text.Json;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView
{
    public SystemInfoView()
    {
        // Must run first, because the later initializers attach to split, values and the other
        // designer controls.
        InitializeComponent();
        InitializeNavigation();
        InitializeSorting();
        InitializeDisplayConnections();
        InitializeBackPanel();
        // A full capture enriches the topology with vendor data. A topology capture skips that
        // step, and a link refresh re-enriches an existing snapshot on the thread pool.
        DisplayCaptureAsync = async token => DisplayVendorCapture.Enrich(await DisplaySnapshot.CaptureAsync(token), token);
        DisplayTopologyCaptureAsync = DisplaySnapshot.CaptureAsync;
        DisplayLinkRefreshAsync = (snapshot, token) => Task.Run(() => DisplayVendorCapture.Enrich(snapshot, token), token);
        // The telemetry session is created on first use and then reused; UpdateDisplayLiveTimer
        // disposes it when a report is open.
        DisplayLiveTelemetryAsync = async (snapshot, token) => await (displayTelemetrySession ??= new()).CaptureAsync(snapshot, token);
        DisplayGpuInventoryCaptureAsync = token => SystemInformationCollector.CollectAsync("display", token);
        layout.Layout += Layout_Layout;
        values.Layout += Values_Layout;
        categories.DrawNode += Categories_DrawNode;
        debounce.Tick += Debounce_Tick;
        allCategories.CheckedChanged += AllCategories_CheckedChanged;
        search.TextChanged += Search_TextChanged;
        refreshButton.Click += RefreshButton_Click;
        cancelButton.Click += CancelButton_Click;
        openButton.Click += OpenButton_Click;
        saveButton.Click += OnSave;
        exportButton.Click += ExportButton_Click;
        copyButton.Click += CopyButton_Click;
        printButton.Click += PrintButton_Click;
        values.KeyDown += Values_KeyDown;
        processorCard.Click += ProcessorDetails_Click;
        memoryCard.Click += MemoryDetails_Click;
        windowsCard.Click += WindowsDetails_Click;
        var history = new RendarenToolbarButton { Name = "historyButton", Text = Strings.History_Title, Icon = LineIcon.History };
        history.Click += ShowHistory;
        toolbar.Controls.Add(history);
        // Ignores group nodes, whose Tag is not a string, and reselection of the current category.
        // Navigation is recorded before selectedId changes, so history holds the old and new pair.
        categories.AfterSelect += async (_, e) =>
        {
            if (e.Node?.Tag is not string id || id == selectedId) return;
            RecordNavigation(selectedId, id);
            selectedId = id;
            await LoadSelectedAsync();
        };
        PopulateTree();
    }

    /// <summary>A grid cell's text as one line of copied or exported text.</summary>
    static string TextOf(string value) => value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\t', ' ');

    /// <summary>The node of the selected category, else the first category in the tree.</summary>
    TreeNode? FirstCategoryNode(TreeNodeCollection nodes) => FindNode(nodes, selectedId) ?? FirstLeaf(nodes);

    /// <summary>
    /// Searches depth-first for the first node whose Tag is a category id. Returns null if no such
    /// node exists.
    /// </summary>
    static TreeNode? FirstLeaf(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
            if ((node.Tag is string ? node : FirstLeaf(node.Nodes)) is { } leaf) return leaf;
        return null;
    }

    /// <summary>A snapshot's JSON as rows: one per value, the property named by its path.</summary>
    static IEnumerable<InformationRow> FlattenSnapshotData(ReportSnapshot snapshot, JsonElement data, string prefix)
    {
        // Example: {"a":{"b":[1,"x"]}} gives rows "a.b[0]"="1" and "a.b[1]"="x". Strings are
        // unquoted through GetString, and other scalars keep their raw JSON text, such as true or
        // null. An empty object or array yields no rows.
        switch (data.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in data.EnumerateObject())
                    foreach (var row in FlattenSnapshotData(snapshot, property.Value, prefix.Length == 0 ? property.Name : prefix + "." + property.Name))
                        yield return row;
                break;
            case JsonValueKind.Array:
                // Uses post-increment, so the first element is [0] and the counter restarts for
                // each array.
                var index = 0;
                foreach (var item in data.EnumerateArray())
                    foreach (var row in FlattenSnapshotData(snapshot, item, prefix + "[" + index++ + "]"))
                        yield return row;
                break;
            default:
                yield return new InformationRow(snapshot.Name, prefix, data.ValueKind == JsonValueKind.String ? data.GetString()! : data.GetRawText());
                break;
        }
    }
}
