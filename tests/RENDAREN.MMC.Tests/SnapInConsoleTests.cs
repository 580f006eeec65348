/*
 * Runs the console window against a snap-in written in C#. It checks that scope items inserted
 * through the console namespace become tree nodes, and that columns and result items inserted
 * through the result interface fill the list. TestSnapIn answers expand notifications and creates
 * a TestView, which answers show notifications. Both name items on request through GetDisplayInfo,
 * using strings from Text. Each test builds a MainForm, adds a session started on the snap-in,
 * fills the tree, shows the form and then drives the controls directly, so the console's
 * notifications follow the order of tree selections.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Interop;
using Xunit;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Tests;

public sealed class SnapInConsoleTests
{
    /// <summary>
    /// A snap-in written here, driving the console side as a native one does: on MMCN_EXPAND it inserts scope items
    /// (one named on request, one with its own name), on MMCN_SHOW columns and result items named on request.
    /// </summary>
    sealed class TestSnapIn : IComponentData
    {
        /// <summary>
        /// Set by Initialize to the console's namespace object, and Insert calls through it, so
        /// Initialize has to run before the first expand.
        /// </summary>
        public IConsoleNameSpace2 Scope = null!;
        /// <summary>
        /// Console ID of the Alpha scope item, zero until the first expand. Notify uses it to tell
        /// the root's expand from Alpha's, and TestView uses it to pick the node whose show fills
        /// the list.
        /// </summary>
        public nint Alpha;
        public TestView View = null!;
        /// <summary>
        /// Every notification type received, in order; the first test expects exactly two expands.
        /// </summary>
        public readonly List<MMC_NOTIFY_TYPE> Events = [];

        public void Initialize(object pUnknown) => Scope = (IConsoleNameSpace2)pUnknown;
        public void CreateComponent(out object ppComponent) => ppComponent = View = new TestView(this);
        public void Notify(object lpDataObject, MMC_NOTIFY_TYPE @event, IntPtr arg, IntPtr param)
        {
            Events.Add(@event);
            if (@event != MMC_NOTIFY_TYPE.MMCN_EXPAND) return;
            // First expand (the root): inserts Alpha, named on request and marked as having
            // children, then Beta with its own name. Later expands add Gamma only under Alpha; any
            // other parent gets nothing.
            if (Alpha == 0)
            {
                Alpha = Insert(param, 1, MmcConsts.MMC_CALLBACK, children: true);
                Insert(param, 2, Text("Beta"), children: false);
            }
            else if (param == Alpha) Insert(param, 3, Text("Gamma"), children: false);
        }

        nint Insert(nint parent, nint cookie, nint name, bool children)
        {
            var item = new SCOPEDATAITEM { mask = MmcConsts.SDI_STR | MmcConsts.SDI_PARAM | MmcConsts.SDI_CHILDREN, relativeID = parent, lParam = cookie, displayname = name, cChildren = children ? 1 : 0 };
            Scope.InsertItem(ref item);
            // The console fills item.ID through the ref argument; returning it lets the caller
            // keep Alpha's ID so the second expand can be matched against param.
            return item.ID;
        }

        public void Destroy() { }
        public void QueryDataObject(IntPtr cookie, DATA_OBJECT_TYPES type, out IDataObject ppDataObject) => ppDataObject = null!;
        /// <summary>
        /// Called for items inserted with MMC_CALLBACK names: cookie 1 is Alpha, and any other
        /// cookie, such as the root's, gets the snap-in's name.
        /// </summary>
        public void GetDisplayInfo(ref SCOPEDATAITEM pScopeDataItem) => pScopeDataItem.displayname = Text(pScopeDataItem.lParam == 1 ? "Alpha" : "Test Snap-in");
        public int CompareObjects(object lpDataObjectA, object lpDataObjectB) => 1;
    }

    sealed class TestView(TestSnapIn snapIn) : IComponent
    {
        public IResultData Results = null!;
        /// <summary>
        /// Each notification paired with whether arg was nonzero; the tests read a MMCN_SHOW with
        /// true as the node being shown and with false as it being hidden.
        /// </summary>
        public readonly List<(MMC_NOTIFY_TYPE, bool)> Events = [];

        public void Initialize(object lpConsole) => Results = (IResultData)lpConsole;
        public void Notify(object lpDataObject, MMC_NOTIFY_TYPE @event, IntPtr arg, IntPtr param)
        {
            Events.Add((@event, arg != IntPtr.Zero));
            // Only a show of Alpha adds columns and rows; a hide, or a show of Beta, leaves the
            // list to the console.
            if (@event != MMC_NOTIFY_TYPE.MMCN_SHOW || arg == IntPtr.Zero || param != snapIn.Alpha) return;
            ((IHeaderCtrl)Results).InsertColumn(0, "Name", 0, 120);
            ((IHeaderCtrl)Results).InsertColumn(1, "Size", 1, 80);
            Insert(10);
            Insert(11);
        }

        /// <summary>
        /// Public so a test can insert a row after the view is shown; the row's text comes back
        /// through GetDisplayInfo.
        /// </summary>
        public void Insert(nint cookie)
        {
            var item = new RESULTDATAITEM { mask = MmcConsts.RDI_STR | MmcConsts.RDI_PARAM, str = MmcConsts.MMC_CALLBACK, lParam = cookie };
            Results.InsertItem(ref item);
        }

        /// <summary>
        /// Scope items listed in the result pane read folder; for cookie 10, column 0 reads
        /// file10.txt and column 1 reads 10 KB.
        /// </summary>
        public void GetDisplayInfo(ref RESULTDATAITEM item) =>
            item.str = Text(item.bScopeItem ? "folder" : item.nCol == 0 ? $"file{item.lParam}.txt" : $"{item.lParam} KB");
        public void Destroy(IntPtr cookie) { }
        public void QueryDataObject(IntPtr cookie, DATA_OBJECT_TYPES type, out IDataObject ppDataObject) => ppDataObject = null!;
        public int GetResultViewType(IntPtr cookie, out IntPtr ppViewType, out int pViewOptions) { ppViewType = IntPtr.Zero; pViewOptions = 0; return 1; }
        public int CompareObjects(object lpDataObjectA, object lpDataObjectB) => 1;
    }

    /// <summary>Strings a snap-in hands out stay its own; these live as long as the test run.</summary>
    static nint Text(string text) => Marshal.StringToCoTaskMemUni(text);

    [Fact]
    public void ConsoleShowsTheNodesAndResultItemsASnapInInserts() => Ui.Run(() =>
    {
        using var form = new MainForm(null);
        var snapIn = new TestSnapIn();
        form.Console.Add(SnapInSession.Start(form.Console, new SnapInInfo { Clsid = Guid.NewGuid(), Name = "Test" }, snapIn, null), null);
        form.FillTree();
        form.Show();
        var tree = Descendants(form).OfType<TreeView>().Single();
        var list = Descendants(form).OfType<ListView>().Single();
        // Compares only child nodes that carry a Tag, leaving untagged nodes out.
        static string[] Named(TreeNode node) => node.Nodes.Cast<TreeNode>().Where(n => n.Tag != null).Select(n => n.Text).ToArray();

        // tree.Nodes[0] is the console root; its one child is the snap-in root, already expanded
        // once, so Alpha and Beta are there.
        var root = Assert.Single(tree.Nodes[0].Nodes.Cast<TreeNode>());
        Assert.Equal("Test Snap-in", root.Text);
        Assert.Equal(["Alpha", "Beta"], Named(root));

        // Selecting Alpha sends the second expand, which adds Gamma, and a show to the view, which
        // adds the two columns and rows 10 and 11.
        tree.SelectedNode = root.Nodes[0];
        Assert.Equal(["Gamma"], Named(root.Nodes[0]));
        Assert.Equal(["Name", "Size"], list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
        // Joins subitem texts with | and rows with ;, so Gamma's row reads Gamma|folder.
        string Rows() => string.Join(";", list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        // Gamma, a scope child of Alpha, is listed before the view's own rows.
        Assert.Equal("Gamma|folder;file10.txt|10 KB;file11.txt|11 KB", Rows());
        Assert.Equal([MMC_NOTIFY_TYPE.MMCN_EXPAND, MMC_NOTIFY_TYPE.MMCN_EXPAND], snapIn.Events);

        // An item the snap-in inserts later reaches the list through the console's update queue.
        snapIn.View.Insert(12);
        // Pumps messages until the fourth row arrives, with a 30-second limit so a lost update
        // fails the assertion below instead of hanging.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); list.Items.Count < 4 && DateTime.UtcNow < deadline;) Application.DoEvents();
        Assert.Equal("Gamma|folder;file10.txt|10 KB;file11.txt|11 KB;file12.txt|12 KB", Rows());

        // Selecting another node tells the view its items hide, and the console forgets them.
        snapIn.View.Events.Clear();
        tree.SelectedNode = root.Nodes[1];
        // Events was cleared, so index 0 is the first notification caused by the change: the hide
        // for Alpha.
        Assert.Equal((MMC_NOTIFY_TYPE.MMCN_SHOW, false), snapIn.View.Events[0]);
        // Beta's show adds no columns, so these are the console's own, and none of Alpha's rows
        // stay.
        Assert.Equal(["Name", "Description"], list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
        Assert.Equal("", Rows());
    });

    /// <summary>The console window on the test snap-in, with Alpha's result items shown.</summary>
    static (TestSnapIn, ListView) ShowAlpha(MainForm form)
    {
        var snapIn = new TestSnapIn();
        form.Console.Add(SnapInSession.Start(form.Console, new SnapInInfo { Clsid = Guid.NewGuid(), Name = "Test" }, snapIn, null), null);
        form.FillTree();
        form.Show();
        var tree = Descendants(form).OfType<TreeView>().Single();
        // Console root, then snap-in root, then Alpha, the first scope item the snap-in inserts.
        tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
        return (snapIn, Descendants(form).OfType<ListView>().Single());
    }

    [Fact]
    public void TheViewStyleASnapInSetsReachesTheResultList() => Ui.Run(() =>
    {
        using var form = new MainForm(null);
        var (snapIn, list) = ShowAlpha(form);
        // The style is set after the list is filled, so the change has to reach a ListView that
        // already exists.
        snapIn.View.Results.ModifyViewStyle(MMC_RESULT_VIEW_STYLE.MMC_SINGLESEL | MMC_RESULT_VIEW_STYLE.MMC_NOSORTHEADER, 0);
        Assert.False(list.MultiSelect);
        Assert.Equal(ColumnHeaderStyle.Nonclickable, list.HeaderStyle);
    });

    [Fact]
    public void ActivatingAResultItemRunsTheDefaultVerb() => Ui.Run(() =>
    {
        using var form = new MainForm(null);
        var (snapIn, list) = ShowAlpha(form);
        ((IConsoleVerb)snapIn.View.Results).SetDefaultVerb(MMC_CONSOLE_VERB.MMC_VERB_DELETE);
        list.Items.Cast<ListViewItem>().Single(i => i.Text == "file10.txt").Selected = true;
        // OnItemActivate is protected, so it is called by reflection while file10.txt is the
        // selected row.
        typeof(ListView).GetMethod("OnItemActivate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list, [EventArgs.Empty]);   // double-click or Enter
        // With Delete as the default verb, activation reaches the view as MMCN_DELETE with a zero
        // arg.
        Assert.Equal((MMC_NOTIFY_TYPE.MMCN_DELETE, false), snapIn.View.Events.Last());
    });

    /// <summary>
    /// Depth-first, with each control before its own descendants, so Single() finds the one
    /// TreeView and one ListView at any depth.
    /// </summary>
    static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
}
