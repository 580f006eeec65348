/*
 * Saves, reopens and round-trips consoles built from the Folder and Link built-ins as plain .msc
 * files, as .mmcx packages and as content.mxl documents that mount other console files. Window
 * tests check link pages, view and column settings, and the snap-in picker. Stream builds a
 * built-in's saved state whose strings live in the console's string table, and CreateConsole and
 * SaveMainAndExtra build the shared fixtures. Describe flattens a tree to one string so that a
 * whole tree compares in one assertion. A second class checks extension scripts, and Ui runs every
 * windowed case on one shared UI thread.
 */
using System.Xml.Linq;
using RENDAREN.MMC.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.MMC.Tests;

public sealed class MmcJobsTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmc-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// First throws if the class id is not among the built-ins.
    /// </summary>
    static SnapInInfo Info(Guid clsid) => SnapInRegistry.BuiltIns.First(b => b.Clsid == clsid);

    /// <summary>A built-in snap-in's saved stream: version 1, size 20, name and data string-table ids.</summary>
    internal static byte[] Stream(MmcConsole console, Guid owner, string name, string? data)
    {
        var bytes = new byte[20];
        BitConverter.GetBytes(1).CopyTo(bytes, 0);
        BitConverter.GetBytes(20).CopyTo(bytes, 4);
        // Example: Stream(console, LinkClsid, "Docs", url) adds "Docs" and the url to the Link
        // table and stores their two ids at offsets 12 and 16; with data null, offset 16 holds -1
        // and only the name is added. Bytes 8 to 11 stay zero.
        BitConverter.GetBytes(console.StringTable.Add(owner, name)).CopyTo(bytes, 12);
        BitConverter.GetBytes(data == null ? -1 : console.StringTable.Add(owner, data)).CopyTo(bytes, 16);
        return bytes;
    }

    /// <summary>Console Root / Tools (Folder) / Docs (Link to http://localhost/docs).</summary>
    MmcConsole CreateConsole()
    {
        var console = new MmcConsole();
        // Add returns the new scope node, which becomes the parent of Docs; a null parent adds a
        // root.
        var tools = console.Add(SnapInSession.Create(console, Info(BuiltInSnapIns.FolderClsid), Stream(console, BuiltInSnapIns.FolderClsid, "Tools", null)), null);
        console.Add(SnapInSession.Create(console, Info(BuiltInSnapIns.LinkClsid), Stream(console, BuiltInSnapIns.LinkClsid, "Docs", "http://localhost/docs")), tools);
        return console;
    }

    /// <summary>main.msc (<see cref="CreateConsole"/>) in the folder, and a console of one Folder node, Extra, at <paramref name="extra"/>, to mount.</summary>
    void SaveMainAndExtra(string extra)
    {
        // main.msc always goes into the test folder, because the content.mxl documents there name
        // it by a path relative to that folder.
        using (var console = CreateConsole()) console.Save(Path.Combine(folder, "main.msc"));
        using var other = new MmcConsole();
        other.Add(SnapInSession.Create(other, Info(BuiltInSnapIns.FolderClsid), Stream(other, BuiltInSnapIns.FolderClsid, "Extra", null)), null);
        other.Save(extra);
    }

    static string Describe(IEnumerable<ScopeNode> nodes) =>
        string.Join(";", nodes.Select(n => n.DisplayName + "=" + n.Session.ResultViewType + "(" + Describe(n.Children) + ")"));

    [Fact]
    public void FolderAndLinkConsoleSavesAndReopens()
    {
        string path = Path.Combine(folder, "tools.msc");
        using (var console = CreateConsole())
        {
            // Renaming the session changes the saved name, so the reopened first root reads My
            // Tools.
            console.Roots[0].Session.Rename("My Tools");
            console.Save(path);
        }
        using var reopened = MmcConsole.Open(path);
        Assert.Empty(reopened.Problems);
        // The fixed root above the saved nodes keeps the name Console Root.
        Assert.Equal("Console Root", reopened.RootName);
        Assert.Equal("My Tools=(Docs=http://localhost/docs())", Describe(reopened.Roots));
        // Saving again neither nests the tree under another root nor grows the string table.
        string again = Path.Combine(folder, "again.msc");
        reopened.Save(again);
        using var third = MmcConsole.Open(again);
        Assert.Equal(Describe(reopened.Roots), Describe(third.Roots));
        // Equal Link-table strings after a second save show that no duplicate entries were added.
        Assert.Equal(reopened.StringTable.Strings(BuiltInSnapIns.LinkClsid), third.StringTable.Strings(BuiltInSnapIns.LinkClsid));
    }

    [Fact]
    public void MscRoundTripKeepsTreeStringTablesAndColumns()
    {
        string path = Path.Combine(folder, "columns.msc");
        using (var console = CreateConsole())
        {
            // The arguments are the Folder class id, column set id 1 2 3, a third value 0 that no
            // assertion reads, two columns as (index, width, format), sort column 1 and descending
            // true.
            var columns = new MscColumnSettings(BuiltInSnapIns.FolderClsid, [1, 2, 3], 0, [new MscColumn(1, 120, "Left"), new MscColumn(0, 80, "Right")], 1, true);
            MscFileWriter.Write(path, console.ToFile() with { Columns = [columns] });
        }
        // Reading, writing and reading again shows that the settings survive a write from parsed
        // data, not only a save from a live console.
        var first = MscFileReader.Read(path);
        string copy = Path.Combine(folder, "copy.msc");
        MscFileWriter.Write(copy, first);
        var second = MscFileReader.Read(copy);

        Assert.Equal(["Tools"], second.SnapIns.Select(s => s.Name));
        Assert.Equal(["Docs"], second.SnapIns[0].Children.Select(s => s.Name));
        // The Link table holds both strings Stream added: the name first, then the address.
        Assert.Equal(["Docs", "http://localhost/docs"], second.StringTable.Strings(BuiltInSnapIns.LinkClsid));
        var column = Assert.Single(second.Columns);
        Assert.Equal(new byte[] { 1, 2, 3 }, column.ColumnSetId);
        Assert.Equal([(1, 120, "Left"), (0, 80, "Right")], column.Columns.Select(c => (c.Index, c.Width, c.Format)));
        Assert.Equal((1, true), (column.SortColumn, column.SortDescending));
    }

    [Fact]
    public void MmcxPacksUnpacksAndReads()
    {
        string package = Path.Combine(folder, "tools.mmcx");
        // The .mmcx extension makes Save write a package.
        using (var console = CreateConsole()) console.Save(package);
        using (var embedded = MmcConsole.Open(package))
            Assert.Equal("Tools=(Docs=http://localhost/docs())", Describe(embedded.Roots));

        string unpacked = Path.Combine(folder, "unpacked");
        MmcxDocument.Unpack(package, unpacked);
        // Unpacking lays out content.mxl with the console stored at consoles/main.msc.
        Assert.True(File.Exists(Path.Combine(unpacked, "consoles", "main.msc")));
        string repacked = Path.Combine(folder, "repacked.mmcx");
        // Packing starts from the unpacked content.mxl, and that document also opens on its own
        // below.
        MmcxDocument.Pack(Path.Combine(unpacked, "content.mxl"), repacked);
        using (var console = MmcConsole.Open(repacked))
            Assert.Equal("Tools=(Docs=http://localhost/docs())", Describe(console.Roots));
        using (var source = MmcConsole.Open(Path.Combine(unpacked, "content.mxl")))
            Assert.Equal("Tools=(Docs=http://localhost/docs())", Describe(source.Roots));
    }

    [Fact]
    public void SavingAsReferencedMmcxWritesTheSourceConsole()
    {
        string package = Path.Combine(folder, "ref.mmcx");
        // With embed false, the package refers to a console file, written beside it with the
        // package's base name.
        using (var console = CreateConsole()) console.Save(package, embed: false);
        Assert.True(File.Exists(Path.Combine(folder, "ref.msc")));
        using var reopened = MmcConsole.Open(package);
        Assert.Equal("Tools=(Docs=http://localhost/docs())", Describe(reopened.Roots));
    }

    [Fact]
    public void MountedConsolesJoinUnderTheirParentNode()
    {
        SaveMainAndExtra(Path.Combine(folder, "other.msc"));
        XNamespace ns = MmcxDocument.Ns;
        // Each Mount names other.msc and the path of the node it joins under, and its Parent
        // element holds one Item.
        XElement Mount(string path) => new(ns + "Mount", new XAttribute("Source", "other.msc"), new XAttribute("ParentPath", path), new XElement(ns + "Parent", new XElement(ns + "Item")));
        new XDocument(new XElement(ns + "MMCX", new XElement(ns + "Console", new XAttribute("Source", "main.msc")),
            Mount("/Console Root/Tools"), Mount("/Console Root/Gone"))).Save(Path.Combine(folder, "content.mxl"));

        // Tools exists, so Extra joins as its second child; Gone does not, so that mount is listed
        // as lost instead of failing the open.
        using var mounted = MmcConsole.Open(Path.Combine(folder, "content.mxl"));
        Assert.Equal("Tools=(Docs=http://localhost/docs();Extra=())", Describe(mounted.Roots));
        Assert.Equal("/Console Root/Gone", Assert.Single(mounted.LostMounts).ParentPath);
        // Saving keeps the mounted console in its own file.
        mounted.Save(Path.Combine(folder, "content.mxl"));
        // main.msc still names only Tools, so Extra was not merged into it.
        Assert.Equal(["Tools"], MscFileReader.Read(Path.Combine(folder, "main.msc")).SnapIns.Select(s => s.Name));
        using var reopened = MmcConsole.Open(Path.Combine(folder, "content.mxl"));
        Assert.Equal(Describe(mounted.Roots), Describe(reopened.Roots));
    }

    [Fact]
    public void PackedMountIsReadFromThePackageAndAMissingOneIsLost()
    {
        // The mounted console sits in a mounted subfolder, matching the Part name
        // mounted/extra.msc.
        SaveMainAndExtra(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "mounted")).FullName, "extra.msc"));
        XNamespace ns = MmcxDocument.Ns;
        // A Part attribute names the file inside the package; without one, the mount has only its
        // Source path.
        XElement Mount(string source, string? part) => new(ns + "Mount", new XAttribute("Source", source), part == null ? null : new XAttribute("Part", part),
            new XAttribute("ParentPath", "/Console Root/Tools"), new XElement(ns + "Parent", new XElement(ns + "Item")));
        // Here the main console is also named by Part, so packing takes it into the package.
        new XDocument(new XElement(ns + "MMCX", new XElement(ns + "Console", new XAttribute("Part", "main.msc")),
            Mount("mounted/extra.msc", "mounted/extra.msc"), Mount("gone.msc", null))).Save(Path.Combine(folder, "content.mxl"));
        // The package is copied alone: nothing of the console is beside it.
        string package = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "alone")).FullName, "tools.mmcx");
        MmcxDocument.Pack(Path.Combine(folder, "content.mxl"), package);

        // The alone folder holds no copy, so extra.msc can only come from the package; gone.msc
        // has neither a Part nor a file, so it is the one lost mount.
        using var opened = MmcConsole.Open(package);
        Assert.Equal("Tools=(Docs=http://localhost/docs();Extra=())", Describe(opened.Roots));
        Assert.Equal("gone.msc", Assert.Single(opened.LostMounts).Source);
        // Saved back, the mounted console is written beside the package, as every mount is.
        opened.Save(package);
        // Reopening after the save gives the same tree.
        using var reopened = MmcConsole.Open(package);
        Assert.Equal(Describe(opened.Roots), Describe(reopened.Roots));
    }

    [Fact]
    public void PackingAConsoleMountedTwiceWritesItOnceAndBothMountsOpenFromThePackage()
    {
        SaveMainAndExtra(Path.Combine(folder, "extra.msc"));
        XNamespace ns = MmcxDocument.Ns;
        // Both mounts name the same Source and Part, so packing stores extra.msc once.
        XElement Mount(string path, params XElement[] items) => new(ns + "Mount", new XAttribute("Source", "extra.msc"), new XAttribute("Part", "extra.msc"),
            new XAttribute("ParentPath", path), new XElement(ns + "Parent", items));
        // The first mount's Parent has one Item and joins under Tools; the second has none and
        // joins at /Console Root, giving a second root.
        new XDocument(new XElement(ns + "MMCX", new XElement(ns + "Console", new XAttribute("Part", "main.msc")),
            Mount("/Console Root/Tools", new XElement(ns + "Item")), Mount("/Console Root"))).Save(Path.Combine(folder, "content.mxl"));
        string package = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "alone")).FullName, "tools.mmcx");
        MmcxDocument.Pack(Path.Combine(folder, "content.mxl"), package);

        using var opened = MmcConsole.Open(package);
        // Extra appears twice: under Tools and as a root beside Tools.
        Assert.Equal("Tools=(Docs=http://localhost/docs();Extra=());Extra=()", Describe(opened.Roots));
        Assert.Empty(opened.LostMounts);
    }

    [Fact]
    public void LinkNodeShowsItsPageThroughTheBrowser() => Ui.Run(() =>
    {
        string path = Path.Combine(folder, "tools.msc");
        using (var console = CreateConsole()) console.Save(path);
        using var form = new MainForm(path);
        form.Show();
        var tree = Controls(form).OfType<TreeView>().Single();
        // Nodes[0] is Console Root, then Tools, then Docs.
        tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
        // DoEvents lets the work queued by the selection run before the browser is looked for.
        Application.DoEvents();
        var page = Controls(form).OfType<CefSharp.WinForms.ChromiumWebBrowser>().Single();
        Assert.Equal("http://localhost/docs", page.Address);
        Assert.True(page.Visible);
        // No browser engine here: the load fails and the status bar says why.
        Assert.Contains(CefSharp.WinForms.ChromiumWebBrowser.UnavailableText, Controls(form).OfType<StatusStrip>().Single().Items[0].Text);
        // Selecting the root removes the browser control from the form.
        tree.SelectedNode = tree.Nodes[0];
        Assert.Empty(Controls(form).OfType<CefSharp.WinForms.ChromiumWebBrowser>());
    });

    [Fact]
    public void LinkAddressShowsAsItIsWithinTheResultPane() => Ui.Run(() =>
    {
        // The query holds ampersands, and the 90 x's make the address long enough to test where
        // the label ends.
        string url = "http://localhost/admin?section=admin&tab=2&filter=" + new string('x', 90), path = Path.Combine(folder, "admin.msc");
        using (var console = new MmcConsole())
        {
            console.Add(SnapInSession.Create(console, Info(BuiltInSnapIns.LinkClsid), Stream(console, BuiltInSnapIns.LinkClsid, "Admin", url)), null);
            console.Save(path);
        }
        using var form = new MainForm(path);
        form.Show();
        var tree = Controls(form).OfType<TreeView>().Single();
        tree.SelectedNode = tree.Nodes[0].Nodes[0];
        Application.DoEvents();
        var link = Controls(form).OfType<LinkLabel>().Single();
        // Without mnemonics, each & shows as itself instead of underlining the next letter.
        Assert.False(link.UseMnemonic);
        // The label must end at or left of the action pane's left edge.
        Assert.InRange(link.Right, 0, Controls(form).OfType<RENDAREN.MMC.Forms.ActionPane>().Single().Left);
        // A status item takes "&&" for one "&" (it has no UseMnemonic).
        Assert.Contains(url.Replace("&", "&&"), Controls(form).OfType<StatusStrip>().Single().Items[0].Text);
    });

    [Fact]
    public void SavedViewSettingsAreAppliedOnOpenAndWrittenOnSave() => Ui.Run(() =>
    {
        string path = Path.Combine(folder, "view.msc"), saved = Path.Combine(folder, "saved.msc");
        // The view state selects Docs with a tree 180 wide, the list in List mode and the actions
        // pane hidden; the frame state gives bounds 200, 100, 700, 500, which the form takes on
        // open.
        using (var console = CreateConsole())
            console.Save(path, true, new MscViewState(console.BookmarkFor(console.Roots[0].Children[0]), 180, true, "List", false) { ActionsPaneVisible = false },
                new MscFrameState(false, new Rectangle(200, 100, 700, 500), true));
        using var form = new MainForm(path);
        form.Show();
        Application.DoEvents();
        var tree = Controls(form).OfType<TreeView>().Single();
        var list = Controls(form).OfType<ListView>().Single();
        Assert.Equal((View.List, "Docs", 180), (list.View, tree.SelectedNode.Text, tree.Width));
        Assert.Equal(new Rectangle(200, 100, 700, 500), form.Bounds);
        Assert.False(Controls(form).OfType<RENDAREN.MMC.Forms.ActionPane>().Single().Visible);

        // Choosing Small Icons from the View menu changes the list mode that is saved next.
        form.MenuItems.OfType<ToolStripMenuItem>().Single(m => m.Text == Strings.MainForm_View).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == Strings.MainForm_SmallIcons).PerformClick();
        tree.SelectedNode = tree.Nodes[0].Nodes[0];
        form.Bounds = new Rectangle(150, 120, 640, 480);
        form.SaveTo(saved);
        var file = MscFileReader.Read(saved);
        // The saved selection is a node id, mapped back to its snap-in entry to get the name.
        Assert.Equal(("SmallIcon", "Tools", false), (file.View!.ViewMode, file.SnapIns.Single(s => s.NodeId == file.View.SelectedNode!.NodeId).Name, file.View.ActionsPaneVisible));
        Assert.Equal(new Rectangle(150, 120, 640, 480), file.Frame!.NormalBounds);
    });

    [Fact]
    public void SavedColumnsAreAppliedOnOpenAndADraggedWidthIsSaved() => Ui.Run(() =>
    {
        string path = Path.Combine(folder, "columns.msc"), saved = Path.Combine(folder, "saved.msc");
        using (var console = CreateConsole())
        {
            // The Folder list's column set: Description first at 150, then Name at 90.
            var columns = new MscColumnSettings(BuiltInSnapIns.FolderClsid, ((BuiltInSnapIn)console.Roots[0].Session.ComponentData!).NodeType.ToByteArray(), 0, [new MscColumn(1, 150, "Left"), new MscColumn(0, 90, "Left")], null, false);
            MscFileWriter.Write(path, console.ToFile(new MscViewState(console.BookmarkFor(console.Roots[0]), 180, true, "Report", false)) with { Columns = [columns] });
        }
        (int, int)[] Shown(MainForm form) => Controls(form).OfType<ListView>().Single().Columns.Cast<ColumnHeader>().Select(c => (c.DisplayIndex, c.Width)).ToArray();
        using (var form = new MainForm(path))
        {
            form.Show();
            Application.DoEvents();
            // Name is shown second at 90 and Description first at 150, as saved.
            Assert.Equal([(1, 90), (0, 150)], Shown(form));
            Controls(form).OfType<ListView>().Single().Columns[0].Width = 210;   // the user drags Name wider
            form.SaveTo(saved);
        }
        using var reopened = new MainForm(saved);
        reopened.Show();
        Application.DoEvents();
        // Reopening the saved file shows Name at 210 and keeps the order.
        Assert.Equal([(1, 210), (0, 150)], Shown(reopened));
    });

    [Fact]
    public void ConsoleNamingAnUnknownSnapInReportsItAndKeepsItsState()
    {
        string path = Path.Combine(folder, "native.msc");
        // No built-in has this class id, so the entry cannot load and is reported as a problem.
        var services = new Guid("58221C66-EA27-11CF-ADCF-00AA00A80033");
        using (var console = CreateConsole())
            MscFileWriter.Write(path, console.ToFile() with { SnapIns = [new MscSnapInEntry(services, "Services", [9, 8, 7], false, true, [])] });
        using var reopened = MmcConsole.Open(path);
        var problem = Assert.Single(reopened.Problems);
        Assert.Contains("Services", problem);
        string saved = Path.Combine(folder, "saved.msc");
        reopened.Save(saved);
        // The unloaded entry's state is written back byte for byte.
        Assert.Equal(new byte[] { 9, 8, 7 }, MscFileReader.Read(saved).SnapIns[0].ComponentDataStream);
    }

    [Fact]
    public void AddRemoveSnapInDialogListsTheBuiltIns() => Ui.Run(() =>
    {
        using var form = new MainForm(null);
        using var dialog = form.CreateSnapInPicker();
        // CreateControl builds the child controls without showing the dialog, so its list can be
        // read.
        dialog.CreateControl();
        var names = Controls(dialog).OfType<ListView>().SelectMany(l => l.Items.Cast<ListViewItem>()).Select(i => i.Text).ToList();
        Assert.Contains("Folder", names);
        Assert.Contains("Link to web address", names);
    });

    /// <summary>
    /// Depth first, each control before its own descendants.
    /// </summary>
    static IEnumerable<Control> Controls(Control root) => root.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));
}

public sealed class ExtensionScriptTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmc-ext-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>Owners and ACLs can be read only on Windows: elsewhere the folder is refused, as 031 refuses its check files.</summary>
    [Fact]
    public void ExtensionScriptsAreRefusedWhereTheirFolderCannotBeChecked()
    {
        // The header lines give the script's id, target snap-in, title and confirm flag ahead of
        // its body.
        File.WriteAllText(Path.Combine(folder, "hello.ps1"),
            "# rendaren.id: hello\n# rendaren.snapin: Folder\n# rendaren.title: Say hello\n# rendaren.confirm: false\n'Hello from ' + $RendarenContext.Node.Name\n");
        var catalog = new ExtensionCatalog(folder);
        catalog.Reload();
        Assert.Empty(catalog.Scripts);
        // No script is loaded, and the one problem is the Win32 message for code 50.
        Assert.Equal(new System.ComponentModel.Win32Exception(50).Message, Assert.Single(catalog.Problems));
    }
}

// Mono's WinForms posts async continuations to the thread that first made its synchronization context:
// every test that creates a window runs on this one UI thread.
static class Ui
{
    public static void Run(Action work) => StaThread.Run(work);
}
