/*
 * Drives FxSnapInHost helpers with small local types that have the member shapes those helpers
 * read. The cases are: an unloadable snap-in kept on save, flattening and grouping of menu
 * actions, building a status argument around a generated interface stub, and watching observable
 * collections for nodes added later. The local classes only feed those helpers, and the static
 * change events are unhooked after use.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using RENDAREN.MMC.Hosting;
using Xunit;

namespace RENDAREN.MMC.Tests;

public sealed class FxHostingTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmc-fx-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void ConsoleNamingAnFxSnapInSaysItIsNotAvailableAndKeepsIt()
    {
        var clsid = Guid.NewGuid();
        string path = Path.Combine(folder, "fx.msc");
        // A fresh random class id cannot match any snap-in, so opening must fail and keep the
        // entry; the bytes 1, 2, 3 are its saved state.
        MscFileWriter.Write(path, new MscConsoleFile([new MscSnapInEntry(clsid, "Event Tool", [1, 2, 3], true, true, [])]));

        using (var console = MmcConsole.Open(path))
        {
            var node = Assert.Single(console.Roots);
            Assert.Null(node.Session.Fx);
            Assert.Equal("Event Tool", node.DisplayName);
            // The problem text is the node's name, a colon and the load-failure message, and the
            // session's unavailable reason is that same string.
            Assert.Equal("Event Tool: " + Strings.MainForm_FxCouldNotLoadSeeTraceTxt, Assert.Single(console.Problems));
            Assert.Equal(console.Problems[0], node.Session.UnavailableReason);
            console.Save(Path.Combine(folder, "again.msc"));
        }
        // The snap-in that could not load is saved as it was read.
        var saved = Assert.Single(MscFileReader.Read(Path.Combine(folder, "again.msc")).SnapIns);
        Assert.Equal((clsid, true), (saved.Clsid, saved.IsFx));
        // The saved state comes back under the key built from the class id with the isFx flag set.
        Assert.Equal(new byte[] { 1, 2, 3 }, saved.SavedState.ComponentDatas[SnapInSavedState.KeyFor(clsid, isFx: true)]);
    }

    public sealed class MenuAction(int id, string name) { public int Id => id; public string DisplayName => name; }
    public sealed class ActionSeparator;
    public sealed class ActionGroup(string name, params object[] items) { public string DisplayName => name; public List<object> Items => [.. items]; }

    [Fact]
    public void MenuActionsAreFlattenedAndGroupedWithoutStraySeparators()
    {
        var actions = new Dictionary<int, object[]>
        {
            [1] = [new ActionSeparator(), new MenuAction(1, "Start"), new ActionSeparator(), new ActionSeparator(),
                new ActionGroup("Export", new MenuAction(2, "CSV"), new MenuAction(3, "XML")), new MenuAction(4, "Stop"), new ActionSeparator()],
            [2] = [new ActionGroup("Columns", new MenuAction(5, "Add")), new MenuAction(6, "")],
            [3] = [new MenuAction(7, "Hidden")],
        };

        // Only the lists for ids 1 and 2 are read, so Hidden under 3 never appears; each group
        // member carries its group's name as a third field.
        var flat = FxSnapInHost.ExtractMenuActions(actions, [1, 2]);
        Assert.Contains((2, "CSV", "Export"), flat);
        // Action 6 has an empty name and is left out.
        Assert.DoesNotContain(flat, a => a.Id is 6 or 7);

        var (top, grouped) = FxSnapInHost.GroupMenuActions(flat);
        // The leading, doubled and trailing separators in list 1 are dropped, leaving one
        // separator, written as (-1, null), between Start and Stop.
        Assert.Equal([(1, "Start"), (-1, null), (4, "Stop")], top);
        // Grouped actions are named "group: action", and a separator is placed between one group
        // and the next.
        Assert.Equal([(2, "Export: CSV"), (3, "Export: XML"), (-1, null), (5, "Columns: Add")], grouped);
    }

    public interface IRequestStatus
    {
        void ProcessResponse(object response);
        bool IsCancelSignaled { get; }
    }

    public sealed class SyncStatus
    {
        internal SyncStatus(IRequestStatus status) => Status = status;
        public IRequestStatus Status { get; }
    }

    sealed class Node
    {
        internal void OnRefresh(object node, SyncStatus status) { }
    }

    [Fact]
    public void StatusArgumentWrapsAStubThatKeepsTheResponse()
    {
        var stub = (IRequestStatus)DynamicInterfaceStub.Create(typeof(IRequestStatus));
        // The host reads OnRefresh's second parameter type and builds a SyncStatus through its
        // internal constructor, wrapping the very stub it was given.
        var status = Assert.IsType<SyncStatus>(FxSnapInHost.CreateStatusArgument(typeof(Node).GetMethod("OnRefresh", BindingFlags.Instance | BindingFlags.NonPublic)!, stub));
        Assert.Same(stub, status.Status);

        status.Status.ProcessResponse("done");
        Assert.False(status.Status.IsCancelSignaled);
        // The stub keeps ProcessResponse's argument in a private field named after the interface,
        // the method and the argument position, and IsCancelSignaled reads false.
        Assert.Equal("done", stub.GetType().GetField("_IRequestStatus_ProcessResponse_arg0", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(stub));
    }

    public sealed class FxNode(string name)
    {
        public string DisplayName => name;
        internal int Id => name.Length;
        public ObservableCollection<FxNode> Children { get; } = [];
    }

    public sealed class FxListView
    {
        public List<object> Columns { get; } = [];
        public ObservableCollection<FxNode> ResultNodes { get; } = [];
    }

    [Fact]
    public void NodesASnapInAddsAfterTheHostReadItsCollectionsReachTheWindowsEvents()
    {
        var root = new FxNode("Root");
        var view = new FxListView();
        var changed = new List<object>();
        Action<object> seen = changed.Add;
        // The events are static, so the handler is removed in finally to keep it out of other
        // tests.
        FxSnapInHost.ScopeNodeChildrenChanged += seen;
        FxSnapInHost.ResultNodesChanged += seen;
        try
        {
            Assert.Empty(FxSnapInHost.GetChildren(root));
            // Both collections are read while still empty, before any node is added, so the events
            // below can only come from watching set up during these reads.
            Assert.Empty(FxSnapInHost.ExtractListViewData(view).Rows);

            root.Children.Add(new FxNode("Logs"));
            // Distinct keeps the check independent of how often each event fires; a scope change
            // reports root.
            Assert.Same(root, Assert.Single(changed.Distinct()));
            view.ResultNodes.Add(new FxNode("Entry"));
            // A result-node change reports the list view object.
            Assert.Equal(new object[] { root, view }, changed.Distinct());
        }
        finally
        {
            FxSnapInHost.ScopeNodeChildrenChanged -= seen;
            FxSnapInHost.ResultNodesChanged -= seen;
        }
    }
}
