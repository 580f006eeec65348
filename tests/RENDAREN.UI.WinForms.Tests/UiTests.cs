/*
 * Exercises the WinForms layer: palette painting of a standalone form, the message box in desktop,
 * terminal and CLI sessions, permission checks on managed machines, icon rendering, copy and sort
 * helpers for grids and lists, the result table, the treemap, and half-block drawing in a
 * terminal. Tests that touch controls run their body through OnSta on a fresh STA thread and
 * return plain values, so the assertions run afterwards on the test thread. AnswerNextDialog must
 * be armed on that same thread just before a modal call, because its timer ticks only while that
 * thread pumps messages. Managed swaps private delegates on ManagementClient, so the permission
 * test restores it in a finally.
 */
using System.Reflection;
using System.Xml.Linq;
using RENDAREN.Cli;
using RENDAREN.Management;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using TextForms;
using TextForms.Terminal;
using Xunit;

namespace RENDAREN.UI.WinForms.Tests;

// Every test drives WinForms controls; they run one at a time on an STA thread under xvfb-run.
[CollectionDefinition("ui", DisableParallelization = true)]
public sealed class UiCollection;

[Collection("ui")]
public sealed class UiTests
{
    /// <summary>
    /// Runs work on a new STA thread, blocks until it ends and hands back its result. An exception
    /// thrown there is caught and rethrown on the caller, wrapped in a new Exception that keeps the
    /// message and has the original as inner exception. Without the catch, an unhandled exception
    /// on a worker thread would end the test process instead of failing one test.
    /// </summary>
    private static T OnSta<T>(Func<T> work)
    {
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() => { try { result = work(); } catch (Exception e) { failure = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw new Exception(failure.Message, failure);
        return result;
    }

    // Answers the first modal dialog that opens by clicking the button with the given caption (or closing it).
    private static void AnswerNextDialog(string? caption, Action<Form>? inspect = null)
    {
        // A WinForms timer raises Tick on the thread that created it, and only while that thread
        // pumps messages, which here is the modal loop of the dialog shown right after arming. It
        // polls every 200 ms until a modal form is open.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // LastOrDefault picks the most recently opened modal form; while none is open the tick
            // returns and polling goes on.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
            if (dialog is null) return;
            // The timer is disposed first so no later tick answers the same dialog twice.
            // Inspection runs before the click because clicking closes the dialog.
            timer.Dispose();
            inspect?.Invoke(dialog);
            // Captions are compared with ampersands removed, so "&No" matches "No". A null caption
            // matches no button, so the dialog is closed instead.
            var button = Descendants(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == caption);
            if (button != null) button.PerformClick();
            else dialog.Close();
        };
        timer.Start();
    }

    /// <summary>
    /// Depth-first, pre-order walk: each child comes before its own children, and the root itself
    /// is not included.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>
    /// Shows a themed standalone form holding a module view and a fact list, then reads pixels back
    /// from the screen. It checks that the title bar paints in the palette's Header color and the
    /// view area in its Surface color, once for the light palette and once for the dark one.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StandaloneFormWithAViewPaintsInThePalette(bool dark)
    {
        var palette = dark ? ThemePalette.Dark : ThemePalette.Light;
        var (header, card, canvas) = OnSta(() =>
        {
            using var form = new RendarenStandaloneForm { Text = "RENDAREN test", ClientSize = new Size(480, 320), StartPosition = FormStartPosition.Manual };
            var view = new RendarenModuleView { Dock = DockStyle.Fill };
            var facts = new RendarenFactList { Dock = DockStyle.Top, Height = 80 };
            facts.SetFacts([new RendarenFact("Model", "RENDAREN", Color.Green, true)]);
            view.Controls.Add(facts);
            form.Controls.Add(view);
            form.UseTheme(palette);
            view.UseTheme(palette);
            form.Show();
            // Ten rounds of DoEvents with 30 ms pauses, about 300 ms in all, let the form lay out
            // and paint before the screen is read.
            for (var i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(30); }
            Assert.True(view.Top >= form.ChromeHeader!.Bottom, "the view lies under the title bar");
            // What the X server shows (Mono's DrawToBitmap leaves out child controls).
            using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
            using (var screen = Graphics.FromImage(bitmap)) screen.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, bitmap.Size);
            // The first sample sits at x 100, halfway down the chrome header. The second sits 40
            // pixels below the header, which is inside the 80 pixel fact list when the view starts
            // right under the header. The third value is the fact list's BackColor property, not a
            // screen pixel.
            return (bitmap.GetPixel(100, form.ChromeHeader!.Height / 2), bitmap.GetPixel(300, form.ChromeHeader.Height + 40), facts.BackColor);
        });
        // Colors are compared as ARGB integers because Color equality also compares names, so a
        // named color and an equal unnamed value would not be equal.
        Assert.Equal(palette.Header.ToArgb(), header.ToArgb());
        Assert.Equal(palette.Surface.ToArgb(), card.ToArgb());
        Assert.Equal(palette.Surface.ToArgb(), canvas.ToArgb());
    }

    [Fact]
    public void MessageBoxAsksOnTheDesktopAndReturnsTheAnswer()
    {
        // A question, a blank line, then six copies of a long sentence: the text has to wrap,
        // which is what the height check below depends on.
        var text = "Replace the file?\r\n\r\n" + string.Join(" ", Enumerable.Repeat("A newer copy of this file stands in the folder.", 6));
        (int Shown, int Needed) label = default;
        var answer = OnSta(() =>
        {
            AnswerNextDialog("No", dialog =>
            {
                var message = Descendants(dialog).OfType<Label>().Single(l => l.Text == text);
                // The needed height is measured with word breaks at the label's own width and an
                // unbounded height (0), so it is what the label would need to show every wrapped
                // line.
                label = (message.Height, TextRenderer.MeasureText(text, message.Font, new Size(message.Width, 0), TextFormatFlags.WordBreak).Height);
            });
            return RendarenMessageBox.Show(null, text, "RENDAREN", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        });
        Assert.Equal(DialogResult.No, answer);
        Assert.True(label.Shown >= label.Needed, $"the whole message shows ({label.Shown} of {label.Needed} pixels)");
    }

    [Fact]
    public void MessageBoxAnswersInATerminalSession()
    {
        // The queued keys are read by the terminal session that Start opens below. RightArrow
        // moves the focus off the first button and Enter chooses the button it lands on.
        var terminal = new ScriptedTerminal(80, 24);
        terminal.Press(ConsoleKey.RightArrow).Press(ConsoleKey.Enter); // from Yes to No, then choose it
        var answer = OnSta(() =>
        {
            // Starting in Terminal mode makes RendarenApplication.IsTerminal true, so the message
            // box is drawn into the scripted terminal rather than as a window. Its output is kept
            // for the Contains check.
            using var presentation = RendarenApplication.Start(new TextFormsOptions { Mode = TextFormsMode.Terminal, Terminal = terminal });
            Assert.True(RendarenApplication.IsTerminal);
            return RendarenMessageBox.Show("Replace the file?", "RENDAREN", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        });
        Assert.Equal(DialogResult.No, answer);
        Assert.Contains("Replace the file?", terminal.Output.ToString());
    }

    /// <summary>
    /// Records the prompt it was last asked and always gives the fixed answer. Errors are ignored
    /// and every unlock request is refused.
    /// </summary>
    private sealed class ScriptedUser(PromptAnswer answer) : IUserInteraction
    {
        public UserPrompt? Asked;
        public PromptAnswer Ask(UserPrompt prompt) { Asked = prompt; return answer; }
        public void ShowError(string title, string summary, string details) { }
        public bool DemandUnlock(string permission, string action) => false;
    }

    /// <summary>
    /// While a CLI interaction is installed with RendarenExecution.Use, the message box goes to it.
    /// The text and caption arrive unchanged, RetryCancel maps to PromptButtons.RetryCancel, and
    /// the answer maps back to DialogResult.Retry.
    /// </summary>
    [Fact]
    public void MessageBoxAsksTheCliInteractionWhenOneIsSet()
    {
        var user = new ScriptedUser(PromptAnswer.Retry);
        using (RendarenExecution.Use(user))
            Assert.Equal(DialogResult.Retry, RendarenMessageBox.Show("Disk busy", "Copy", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning));
        Assert.Equal(new UserPrompt("Disk busy", "Copy", PromptButtons.RetryCancel), user.Asked);
    }

    /// <summary>
    /// Replaces the private static Marked and Exchange properties of ManagementClient through
    /// reflection. Marked answers whether the machine counts as managed, and every exchange throws
    /// IOException. ManagementClient.Status(true) is then called with both replacements in place.
    /// </summary>
    private static void Managed(bool managed)
    {
        const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
        typeof(ManagementClient).GetProperty("Marked", flags)!.SetValue(null, (Func<bool>)(() => managed));
        // No management service runs here: every exchange fails as an unreachable pipe does.
        typeof(ManagementClient).GetProperty("Exchange", flags)!.SetValue(null,
            (Func<ManagementRequest, ManagementResponse>)(_ => throw new IOException("no service")));
        ManagementClient.Status(true);
    }

    /// <summary>
    /// On a managed machine FirmwareWrite is denied, and demanding the boot module fails once the
    /// unlock dialog is dismissed. After Managed(false) both pass without any dialog. The finally
    /// leaves the client unmanaged for the tests that follow in this collection.
    /// </summary>
    [Fact]
    public void PermissionsDenyALockedPermissionOnAManagedMachineOnly()
    {
        try
        {
            Managed(true);
            Assert.False(RendarenPermissions.IsAllowed(RendarenPermission.FirmwareWrite));
            Assert.False(OnSta(() =>
            {
                // It is armed inside OnSta because the timer has to belong to the thread that
                // shows the unlock dialog.
                AnswerNextDialog(null); // the unlock dialog is dismissed without a code
                return RendarenPermissions.DemandModule(null, "rendaren.boot", "RENDAREN.Boot");
            }));
            Managed(false);
            Assert.True(RendarenPermissions.IsAllowed(RendarenPermission.FirmwareWrite));
            Assert.True(RendarenPermissions.Demand(null, RendarenPermission.Module("rendaren.boot"), "RENDAREN.Boot"));
        }
        finally { Managed(false); }
    }

    /// <summary>
    /// Renders a line icon and a device icon to 32 pixel bitmaps and checks that a strong pixel of
    /// the requested color exists. The loose thresholds allow for antialiasing. Both SVG outputs
    /// are then parsed as XML and drawn with the Svg library, which has to produce at least one
    /// mostly opaque pixel.
    /// </summary>
    [Fact]
    public void IconsRenderToBitmapsAndToSvg()
    {
        using var line = LineIcons.Render(LineIcon.Lock, 32, Color.Red);
        using var device = DeviceIcons.Render("keyboard", 32, Color.Blue, Color.White);
        Assert.Contains(Pixels(line), pixel => pixel.A > 0 && pixel.R > 200 && pixel.G < 60);
        Assert.Contains(Pixels(device), pixel => pixel.B > 200 && pixel.R < 60);

        foreach (var svg in new[] { LineIcons.ToSvg(LineIcon.Lock, "#ff0000"), DeviceIcons.ToSvg("keyboard", "#0000ff") })
        {
            var root = XDocument.Parse(svg).Root!;
            Assert.Equal("svg", root.Name.LocalName);
            Assert.NotEmpty(root.Elements());
            using var drawn = Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg).Draw(32, 32);
            Assert.Contains(Pixels(drawn), pixel => pixel.A > 128);
        }
    }

    /// <summary>
    /// Row-major walk of every pixel: index i maps to x = i % width and y = i / width. With width
    /// 32, i = 33 gives (1, 1).
    /// </summary>
    private static IEnumerable<Color> Pixels(Bitmap bitmap) =>
        Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width));

    /// <summary>
    /// Grid copy writes a header row and then the selected rows, each ending in a newline. The tab
    /// inside "b\tc.txt" comes out as a space, so it cannot shift the columns. ListCopy with
    /// headers set to true has no trailing newline.
    /// </summary>
    [Fact]
    public void GridAndListCopyTheSelectionAsText()
    {
        var (grid, list) = OnSta(() =>
        {
            using var form = new Form();
            var table = new DataGridView { Dock = DockStyle.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            table.Columns.Add("name", "Name");
            table.Columns.Add("size", "Size");
            table.Rows.Add("a.txt", "1 KB");
            table.Rows.Add("b\tc.txt", "2 KB");
            table.Rows.Add("d.txt", "3 KB");
            form.Controls.Add(table);
            var menu = GridCopy.Attach(table);
            form.Show();
            table.ClearSelection();
            table.Rows[1].Selected = table.Rows[2].Selected = true;
            // Items[2] is the third entry of the menu that GridCopy.Attach returned, so this index
            // depends on that menu's order.
            menu.Items[2].PerformClick(); // Copy selection
            // Clipboard access needs an STA thread, which OnSta provides.
            var copied = Clipboard.GetText();

            var view = new ListView { View = View.Details };
            view.Columns.Add("Name");
            view.Columns.Add("Size");
            view.Items.Add(new ListViewItem(["x", "1"]));
            view.Items.Add(new ListViewItem(["y", "2"]));
            form.Controls.Add(view);
            view.Items[1].Selected = true;
            return (copied, ListCopy.SelectionText(view, true));
        });
        Assert.Equal("Name\tSize" + Environment.NewLine + "b c.txt\t2 KB" + Environment.NewLine + "d.txt\t3 KB" + Environment.NewLine, grid);
        Assert.Equal("Name\tSize" + Environment.NewLine + "y\t2", list);
    }

    /// <summary>
    /// Time is only the displayed text and OccurredAt is the value to sort by. Sorted as text the
    /// entries would read "10:00 8:00 9:00", while by OccurredAt they read "9:00 10:00 8:00",
    /// because the 8:00 entry falls a day later.
    /// </summary>
    public sealed record Entry(string Time, DateTime OccurredAt);

    [Fact]
    public void GridSortsABoundListByTheColumnsSortKey()
    {
        var order = OnSta(() =>
        {
            using var form = new Form();
            var grid = new DataGridView();
            form.Controls.Add(grid);
            // Registers OccurredAt as the sort key for the Time column of this grid.
            GridSorting.SetKey(grid, nameof(Entry.Time), nameof(Entry.OccurredAt));
            var entries = new System.ComponentModel.BindingList<Entry>([new("9:00", new DateTime(2024, 1, 2, 9, 0, 0)), new("10:00", new DateTime(2024, 1, 2, 10, 0, 0)), new("8:00", new DateTime(2024, 1, 3, 8, 0, 0))]);
            grid.DataSource = entries;
            form.Show();
            // The protected OnColumnHeaderMouseClick is called through reflection, with row index
            // -1 standing for the header, so no real mouse input is needed.
            var click = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var column = grid.Columns[nameof(Entry.Time)]!;
            click.Invoke(grid, [new DataGridViewCellMouseEventArgs(column.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);
            // The bound list itself is read back, which shows that the sort reorders the
            // BindingList in place, together with the glyph left on the header.
            return (string.Join(" ", entries.Select(entry => entry.Time)), column.HeaderCell.SortGlyphDirection);
        });
        Assert.Equal(("9:00 10:00 8:00", SortOrder.Ascending), order); // by time of occurrence, not by the text shown
    }

    /// <summary>
    /// After the user sorted by Name, loading records that have no Name column must still show
    /// every row. The expected (2, 2) means visible and total counts match, and ClearRecords brings
    /// the total to 0.
    /// </summary>
    [Fact]
    public void ResultTableShowsANewTableAfterSortingByAColumnItLacks()
    {
        var counts = OnSta(() =>
        {
            using var results = new RendarenResultTable();
            var services = new System.Data.DataTable();
            services.Columns.Add("Name", typeof(string));
            services.Rows.Add("spooler");
            results.SetRecords(services);
            results.RestoreViewState(("", "Name DESC", -1)); // the user sorted by Name
            var disks = new System.Data.DataTable();
            disks.Columns.Add("Disk", typeof(string));
            disks.Rows.Add("sda");
            disks.Rows.Add("sdb");
            results.SetRecords(disks);
            // Visible and total counts are taken before the second RestoreViewState, so they show
            // what the stale Name sort left in place.
            var shown = (results.VisibleRecordCount, results.TotalRecordCount);
            results.RestoreViewState(("", "Disk ASC", -1));
            results.ClearRecords();
            return (shown, results.TotalRecordCount);
        });
        Assert.Equal(((2, 2), 0), counts);
    }

    /// <summary>
    /// Replacing Items drops the selected item, which has to raise SelectionChanged exactly once.
    /// Enter with nothing selected then has to activate nothing.
    /// </summary>
    [Fact]
    public void TreemapTellsOfAClearedSelectionAndActivatesOnlyASelectedItem()
    {
        var (changes, activations) = OnSta(() =>
        {
            using var map = new RendarenTreemap();
            var disk = new RendarenTreemapItem("Windows", 6, "Windows: 60 GB");
            map.Items = [disk, new RendarenTreemapItem("Users", 3, "Users: 30 GB")];
            map.SelectedItem = disk;
            int changes = 0, activations = 0;
            // Handlers are attached only after the first selection, so the counts cover only the
            // clearing and the key press.
            map.SelectionChanged += (_, _) => changes++;
            map.ItemActivated += (_, _) => activations++;
            map.Items = [new RendarenTreemapItem("Temp", 1, "Temp: 10 GB")];
            var keyDown = typeof(RendarenTreemap).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!;
            keyDown.Invoke(map, [new KeyEventArgs(Keys.Enter)]);
            return (changes, activations);
        });
        Assert.Equal((1, 0), (changes, activations));
    }

    [Fact]
    public void TreemapTilesCoverTheAreaInProportionToWeight()
    {
        var items = new[] { new RendarenTreemapItem("a", 6, ""), new RendarenTreemapItem("b", 3, ""), new RendarenTreemapItem("c", 1, ""),
            new RendarenTreemapItem("empty", 0, ""), new RendarenTreemapItem("broken", double.NaN, "") };
        // Weights 6, 3 and 1 sum to 10 over a 200 by 100 area of 20000, so a gets 12000, b 6000
        // and c 2000, checked to one decimal. The zero and NaN weights get no tile, the order
        // given is kept, and an empty rectangle yields no tiles at all.
        var tiles = RendarenTreemap.LayoutItems(items, new RectangleF(0, 0, 200, 100));
        Assert.Equal(new[] { "a", "b", "c" }, tiles.Select(tile => tile.Item.Label));
        foreach (var tile in tiles)
            Assert.Equal(tile.Item.Weight / 10 * 20000, tile.Bounds.Width * tile.Bounds.Height, 1);
        Assert.Empty(RendarenTreemap.LayoutItems(items, RectangleF.Empty));
    }

    /// <summary>
    /// Fills its whole area red in OnPaint and has no terminal presenter of its own.
    /// </summary>
    private sealed class RedSquare : Control
    {
        protected override void OnPaint(PaintEventArgs e) => e.Graphics.Clear(Color.Red);
    }

    /// <summary>
    /// A 300 by 200 form in an 80 by 24 terminal falls back to drawing its pixels. Cell (40, 12)
    /// must be an upper half block with a red foreground.
    /// </summary>
    [Fact]
    public void SelfPaintedControlWithoutPresenterIsDrawnInHalfBlocks()
    {
        var cell = OnSta(() =>
        {
            var terminal = new ScriptedTerminal(80, 24);
            using var presentation = RendarenApplication.Start(new TextFormsOptions { Mode = TextFormsMode.Terminal, Terminal = terminal });
            using var form = new Form { ClientSize = new Size(300, 200) };
            form.Controls.Add(new RedSquare { Dock = DockStyle.Fill });
            presentation.Session!.Show(form);
            presentation.Session.Render();
            return presentation.Session.Screen[40, 12]; // the form stands centred
        });
        Assert.Equal(('▀', TerminalColor.Rgb(255, 0, 0)), (cell.Character, cell.Style.Foreground));
    }
}
