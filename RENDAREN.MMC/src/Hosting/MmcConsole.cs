using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// An open console: its tree of snap-in sessions, the file's string table, view and column settings, and the
/// .mmcx/.mxl content it came from. Reads and writes .msc, .mmcx and .mxl.
/// </summary>
internal sealed partial class MmcConsole : IDisposable
{
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    public List<ScopeNode> Roots { get; } = [];
    public string RootName { get; set; } = Strings.MainForm_ConsoleRoot;
    public ConsoleStringTable StringTable { get; private set; } = new();
    public MscConsoleFile? File { get; private set; }
    /// <summary>The result lists' column widths and order by <see cref="MscColumnSettings.Key"/>: the file's, then those the window shows.</summary>
    public Dictionary<string, MscColumnSettings> Columns { get; } = [];
    public MmcxDocument? Content { get; private set; }
    public string? FilePath { get; private set; }
    /// <summary>Snap-ins that could not be loaded, with the reason.</summary>
    public List<string> Problems { get; } = [];
    /// <summary>Mounts whose parent node or console file no longer exists.</summary>
    public List<MmcxMount> LostMounts { get; } = [];
    private readonly Dictionary<MmcxMount, MscConsoleFile> _mountFiles = [];

    public void PostToUiThread(Action action)
    {
        if (_ui != null) _ui.Post(_ => action(), null);
        else action();
    }

    public static MmcConsole Open(string path)
    {
        var console = new MmcConsole { FilePath = Path.GetFullPath(path) };
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".mmcx" or ".mxl")
        {
            Dictionary<string, byte[]> parts = [];
            if (ext == ".mmcx") (console.Content, parts) = MmcxDocument.ReadPackage(path);
            else console.Content = MmcxDocument.FromXml(XDocument.Load(path));
            console.Load(console.ReadMain(console.Content, parts, Path.GetDirectoryName(console.FilePath)!));
            foreach (var mount in console.Content.Mounts) console.Mount(mount, Path.GetDirectoryName(console.FilePath)!, parts);
        }
        else console.Load(MscFileReader.Read(path));
        return console;
    }

    private MscConsoleFile ReadMain(MmcxDocument content, Dictionary<string, byte[]> parts, string directory)
    {
        if (content.ConsolePart is { } part && parts.TryGetValue(part.TrimStart('/'), out var bytes)) return ReadPart(bytes);
        string? source = content.ConsolePart ?? content.ConsoleSource;
        if (source == null) throw new InvalidDataException(Strings.MainForm_ConsoleHasNeitherAPartInThePackageNorASource);
        return MscFileReader.Read(Path.Combine(directory, source));
    }

    /// <summary>A console file that the package holds as a part.</summary>
    private static MscConsoleFile ReadPart(byte[] bytes)
    {
        string temp = Path.Combine(Path.GetTempPath(), "rendaren-mmcx-" + Guid.NewGuid().ToString("N") + ".msc");
        System.IO.File.WriteAllBytes(temp, bytes);
        try { return MscFileReader.Read(temp); } finally { System.IO.File.Delete(temp); }
    }

    private void Load(MscConsoleFile file)
    {
        File = file;
        StringTable = file.StringTable ?? new ConsoleStringTable();
        RootName = file.RootName;
        foreach (var columns in file.Columns) Columns[columns.Key] = columns;
        foreach (var entry in file.SnapIns) Roots.Add(CreateNode(entry, null));
    }

    private ScopeNode CreateNode(MscSnapInEntry entry, ScopeNode? parent, ConsoleStringTable? table = null, MmcxMount? mount = null)
    {
        var info = SnapInRegistry.Find(entry.Clsid, entry.IsFx) ?? new SnapInInfo { Clsid = entry.Clsid, Name = entry.Name ?? entry.Clsid.ToString("B"), IsFx = entry.IsFx, Standalone = true };
        SnapInSession session;
        try { session = SnapInSession.Create(this, info, entry.ComponentDataStream, entry, table); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"MmcConsole: '{info.Name}' failed: {e}");
            session = SnapInSession.Create(this, new SnapInInfo { Clsid = Guid.Empty, Name = info.Name }, null, entry);
        }
        if (session.UnavailableReason != null) Problems.Add(session.UnavailableReason);
        var node = new ScopeNode(session, parent) { Mount = mount, NodeId = entry.NodeId };
        foreach (var child in entry.Children) node.Children.Add(CreateNode(child, node, table));
        return node;
    }

    /// <summary>
    /// Adds a console's snap-ins, from the package part or else the file its mount names, under the node the mount names;
    /// a mount whose node or file is gone is listed in <see cref="LostMounts"/>.
    /// </summary>
    private void Mount(MmcxMount mount, string directory, Dictionary<string, byte[]> parts)
    {
        List<ScopeNode> siblings = Roots;
        ScopeNode? parent = null;
        foreach (var item in mount.ParentItems)
        {
            parent = siblings.FirstOrDefault(n => n.DisplayName == item.Name);
            if (parent == null) { LostMounts.Add(mount); return; }
            siblings = parent.Children;
        }
        MscConsoleFile file;
        try { file = mount.Part is { } part && parts.TryGetValue(part.TrimStart('/'), out var bytes) ? ReadPart(bytes) : MscFileReader.Read(Path.Combine(directory, mount.Source)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { LostMounts.Add(mount); return; }
        _mountFiles[mount] = file;
        foreach (var entry in file.SnapIns) siblings.Add(CreateNode(entry, parent, file.StringTable, mount));
    }

    public ScopeNode Add(SnapInSession session, ScopeNode? parent)
    {
        var node = new ScopeNode(session, parent) { NodeId = All(Roots).Select(n => n.NodeId ?? 0).Append(File?.RootNodeId ?? 0).Max() + 1 };
        (parent?.Children ?? Roots).Add(node);
        return node;
    }

    public void Remove(ScopeNode node)
    {
        (node.Parent?.Children ?? Roots).Remove(node);
        void Destroy(ScopeNode n) { n.Session.Destroy(); n.Children.ForEach(Destroy); }
        Destroy(node);
    }

    /// <summary>The console file's own node with this id; a mounted console's nodes are numbered in their own file.</summary>
    public ScopeNode? FindNode(int id) => Own(Roots).FirstOrDefault(n => n.NodeId == id);

    private static IEnumerable<ScopeNode> Own(IEnumerable<ScopeNode> nodes) => nodes.Where(n => n.Mount == null).SelectMany(n => Own(n.Children).Prepend(n));

    /// <summary>The bookmark the console file saves for a selected node; null for the console root.</summary>
    public MscBookmark? BookmarkFor(ScopeNode? node) => node?.NodeId is { } id && FindNode(id) == node ? new MscBookmark(id, []) : null;

    /// <summary>The console as a console file: every node saves its own state through its snap-in.</summary>
    public MscConsoleFile ToFile(MscViewState? view = null, MscFrameState? frame = null)
    {
        var entries = Roots.Where(n => n.Mount == null).Select(Entry).ToList();
        return File is { } file
            ? file with { SnapIns = entries, StringTable = StringTable, RootName = RootName, View = view ?? file.View, Frame = frame ?? file.Frame, Columns = [.. Columns.Values] }
            : new MscConsoleFile(entries) { StringTable = StringTable, RootName = RootName, View = view, Frame = frame, Columns = [.. Columns.Values] };
    }

    /// <summary>A node as the console file saves it; mounted consoles below it are saved in their own files.</summary>
    private static MscSnapInEntry Entry(ScopeNode node) => new(node.Session.Info.Clsid, node.DisplayName, node.Session.Save(), node.Session.Info.IsFx,
            true, node.Children.Where(c => c.Mount == null && !c.Inserted).Select(Entry).ToList())
        { NodeId = node.NodeId, SavedState = node.Session.Saved?.SavedState.Clone() ?? new SnapInSavedState() };

    private IEnumerable<ScopeNode> All(IEnumerable<ScopeNode> nodes) => nodes.SelectMany(n => All(n.Children).Prepend(n));

    /// <summary>Saves as .msc, or as .mmcx/.mxl: <paramref name="embed"/> puts the console into the package, otherwise it is written to its source .msc.</summary>
    public void Save(string path, bool embed = true, MscViewState? view = null, MscFrameState? frame = null)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var file = ToFile(view, frame);
        if (ext is not (".mmcx" or ".mxl")) { MscFileWriter.Write(path, file); File = file; FilePath = Path.GetFullPath(path); return; }
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        string source = Content?.ConsoleSource ?? Path.GetFileNameWithoutExtension(path) + ".msc";
        var content = new MmcxDocument { ConsoleId = Content?.ConsoleId ?? Guid.NewGuid(), ConsoleSource = source, Mounts = Content?.Mounts ?? [], Source = Content?.Source };
        if (ext == ".mmcx" && embed)
        {
            string temp = Path.GetTempFileName();
            try { MscFileWriter.Write(temp, file); MmcxDocument.WritePackage(path, content, System.IO.File.ReadAllBytes(temp)); }
            finally { System.IO.File.Delete(temp); }
        }
        else
        {
            MscFileWriter.Write(Path.Combine(directory, source), file);
            if (ext == ".mmcx") MmcxDocument.WritePackage(path, content, null);
            else content.ToXml().Save(path);
        }
        foreach (var (mount, mounted) in _mountFiles)
        {
            // A mount read from the package is written beside it, like every mount: its folder may not exist there yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, mount.Source))!);
            MscFileWriter.Write(Path.Combine(directory, mount.Source), mounted with { SnapIns = All(Roots).Where(n => n.Mount == mount).Select(Entry).ToList() });
        }
        File = file; Content = content; FilePath = Path.GetFullPath(path);
    }

    public void Dispose()
    {
        void Destroy(ScopeNode n) { n.Session.Destroy(); n.Children.ForEach(Destroy); }
        Roots.ForEach(Destroy);
    }
}
