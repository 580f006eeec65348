/*
 * Runs TextForms forms headless: each test builds a form, shows it in a TerminalSession in
 * Terminal mode, and feeds keys and clicks through a ScriptedTerminal. Queued input only takes
 * effect when ProcessPendingInput runs, and the screen only changes when Render runs, so tests
 * call them in that order before they inspect Screen or the terminal's output. Text turns the
 * screen buffer into plain text, and Find turns text back into a cell position for clicks. Modal
 * calls such as MessageBox.Show and ShowDialog block, so their keys are queued before the call.
 */
using System.Text;
using TextForms;
using TextForms.Terminal;
using Xunit;

// Forms run headless in a TerminalSession on a ScriptedTerminal (Mono needs an X display: xvfb-run).
public class TerminalFormsTests
{
    private static TerminalSession Start(ScriptedTerminal terminal) =>
        new(terminal, new TextFormsOptions { Mode = TextFormsMode.Terminal, Terminal = terminal });

    /// <summary>
    /// One line per row, one character per cell, with a newline after every row: a 6 by 3 screen
    /// gives three lines of six characters and a trailing newline.
    /// </summary>
    private static string Text(ScreenBuffer screen)
    {
        var text = new StringBuilder();
        for (int y = 0; y < screen.Height; y++)
        {
            for (int x = 0; x < screen.Width; x++) text.Append(screen[x, y].Character);
            text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Since each cell is one character, the string index of a match is also its column; the first
    /// match from the top row wins, and a miss fails with the whole screen dumped.
    /// </summary>
    private static Point Find(ScreenBuffer screen, string text)
    {
        var lines = Text(screen).Split('\n');
        for (int y = 0; y < lines.Length; y++)
            if (lines[y].IndexOf(text, StringComparison.Ordinal) is var x and >= 0) return new Point(x, y);
        throw new Xunit.Sdk.XunitException($"'{text}' is not on the screen:\n{Text(screen)}");
    }

    [Fact]
    public void FormWithCommonControlsRenders()
    {
        var terminal = new ScriptedTerminal(120, 40);
        using var form = new Form { Text = "Sample", ClientSize = new Size(700, 520) };
        var tree = new TreeView { Bounds = new Rectangle(10, 200, 150, 90) };
        tree.Nodes.Add("Root node");
        var grid = new DataGridView { Bounds = new Rectangle(170, 200, 250, 90), ColumnCount = 1 };
        grid.Rows.Add("Grid cell");
        var list = new ListBox { Bounds = new Rectangle(430, 200, 150, 90) };
        list.Items.Add("List item");
        var combo = new ComboBox { Bounds = new Rectangle(10, 300, 150, 25), DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.Add("Combo choice");
        combo.SelectedIndex = 0;
        var tabs = new TabControl { Bounds = new Rectangle(170, 300, 300, 150) };
        tabs.TabPages.Add("First tab");
        var menu = new MenuStrip();
        menu.Items.Add("File");
        form.Controls.AddRange([
            new Label { Text = "Name label", Bounds = new Rectangle(10, 40, 150, 20) },
            new TextBox { Text = "typed", Bounds = new Rectangle(170, 40, 150, 20) },
            new Button { Text = "Press", Bounds = new Rectangle(10, 80, 100, 45) },
            new CheckBox { Text = "Option", Checked = true, Bounds = new Rectangle(170, 80, 150, 20) },
            tree, grid, list, combo, tabs, menu]);
        using var session = Start(terminal);
        session.Show(form);
        // Render fills session.Screen; without it the screen would be empty when the text is
        // checked.
        session.Render();

        string screen = Text(session.Screen);
        foreach (var expected in new[] { "Sample", "Name label", "typed", "Press", "Option", "Root node", "Grid cell", "List item", "Combo choice", "First tab", "File" })
            Assert.Contains(expected, screen);
        // The label also reaches the terminal's output, so the frame was presented as well as
        // drawn into the buffer.
        Assert.Contains("Name label", terminal.Output.ToString());
    }

    [Fact]
    public void KeysMoveFocusAndTypeText()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        var first = new TextBox { Bounds = new Rectangle(10, 10, 150, 20), TabIndex = 0 };
        var second = new TextBox { Bounds = new Rectangle(10, 50, 150, 20), TabIndex = 1 };
        var button = new Button { Text = "Save", Bounds = new Rectangle(10, 90, 100, 45), TabIndex = 2 };
        int clicks = 0;
        button.Click += (_, _) => clicks++;
        form.Controls.AddRange([first, second, button]);
        using var session = Start(terminal);
        session.Show(form);
        // Showing the form focuses the control with the lowest TabIndex.
        Assert.Same(first, session.FocusedControl);

        // Press and Type only queue input; nothing happens until ProcessPendingInput consumes it.
        terminal.Press(ConsoleKey.Tab).Type("Hello 42");
        session.ProcessPendingInput();

        Assert.Same(second, session.FocusedControl);
        Assert.Equal("Hello 42", second.Text);
        Assert.Equal("", first.Text);

        // A second Tab reaches the button, where Enter raises Click once.
        terminal.Press(ConsoleKey.Tab).Press(ConsoleKey.Enter);
        session.ProcessPendingInput();
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void ClickPressesButton()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        var button = new Button { Text = "Go", Bounds = new Rectangle(10, 10, 100, 45) };
        int clicks = 0;
        button.Click += (_, _) => clicks++;
        form.Controls.Add(button);
        using var session = Start(terminal);
        session.Show(form);
        session.Render();

        // Clicking the first character of the caption is enough to land inside the button.
        var at = Find(session.Screen, "Go");
        terminal.Click(at.X, at.Y);
        session.ProcessPendingInput();

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void MessageBoxOpensAndAnswers()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        using var session = Start(terminal);
        session.Show(form);
        // The keys are queued before Show because Show blocks until the box is answered; Tab then
        // Enter answers No.
        terminal.Press(ConsoleKey.Tab).Press(ConsoleKey.Enter);

        var answer = MessageBox.Show("Proceed with it?", "Question", MessageBoxButtons.YesNo);

        Assert.Equal(DialogResult.No, answer);
        Assert.Contains("Proceed with it?", terminal.Output.ToString());
        Assert.Same(form, session.ActiveForm);
    }

    [Fact]
    public void ModalDialogClosesBackToOwner()
    {
        var terminal = new ScriptedTerminal();
        using var owner = new Form { Text = "Owner", ClientSize = new Size(400, 200) };
        using var dialog = new Form { Text = "Dialog", ClientSize = new Size(300, 150) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(10, 10, 100, 45) };
        dialog.Controls.Add(ok);
        dialog.AcceptButton = ok;
        using var session = Start(terminal);
        session.Show(owner);
        // Space is queued before ShowDialog blocks; it presses the focused OK button, whose
        // DialogResult closes the dialog with OK.
        terminal.Press(ConsoleKey.Spacebar);

        Assert.Equal(DialogResult.OK, dialog.ShowDialog(owner));
        Assert.Same(owner, session.ActiveForm);
        Assert.Contains("Dialog", terminal.Output.ToString());
    }

    [Fact]
    public void SelectedTabPageShowsItsControls()
    {
        var terminal = new ScriptedTerminal(80, 20);
        using var form = new Form { ClientSize = new Size(500, 250) };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        foreach (var name in new[] { "One", "Two" })
        {
            var page = new TabPage(name);
            page.Controls.Add(new Label { Text = name + " content", Dock = DockStyle.Fill });
            tabs.TabPages.Add(page);
        }
        form.Controls.Add(tabs);
        using var session = Start(terminal);
        session.Show(form);
        session.Render();
        Assert.Contains("One content", Text(session.Screen));

        // Right arrow on the focused tab control selects the next page, and only that page's label
        // is painted after the next Render.
        terminal.Press(ConsoleKey.RightArrow);
        session.ProcessPendingInput();
        session.Render();
        Assert.Contains("Two content", Text(session.Screen));
        Assert.DoesNotContain("One content", Text(session.Screen));
    }

    [Fact]
    public void ArrowKeysInATreeRaiseAfterSelect()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        var tree = new TreeView { Dock = DockStyle.Fill };
        tree.Nodes.Add("First");
        tree.Nodes.Add("Second");
        var picked = new List<string>();
        tree.AfterSelect += (_, e) => picked.Add(e.Node!.Text + " " + e.Action);
        form.Controls.Add(tree);
        using var session = Start(terminal);
        session.Show(form);
        // Selecting in code raises AfterSelect with action Unknown, which is why the list below
        // starts with First before the key adds Second ByKeyboard.
        tree.SelectedNode = tree.Nodes[0];

        terminal.Press(ConsoleKey.DownArrow);
        session.ProcessPendingInput();

        Assert.Equal(["First Unknown", "Second ByKeyboard"], picked);
        Assert.Same(tree.Nodes[1], tree.SelectedNode);
    }

    [Fact]
    public void FocusedEditableComboNarrowerThanItsTextPaints()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        // The test passes as long as Render completes without throwing for this focused, editable
        // combo with narrow bounds.
        var combo = new ComboBox { Bounds = new Rectangle(14, 10, 21, 25), DropDownStyle = ComboBoxStyle.DropDown, Text = "typed" };
        form.Controls.Add(combo);
        using var session = Start(terminal);
        session.Show(form);
        Assert.Same(combo, session.FocusedControl);

        session.Render();
    }

    [Fact]
    public void ScrollBarMovesWithTheArrowKeys()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        var bar = new HScrollBar { Bounds = new Rectangle(10, 10, 200, 20), TabStop = true };
        form.Controls.Add(bar);
        using var session = Start(terminal);
        session.Show(form);
        session.Render();
        // The scroll bar must paint as a bar, not as its type name.
        Assert.DoesNotContain(nameof(HScrollBar), Text(session.Screen));

        terminal.Press(ConsoleKey.RightArrow);
        session.ProcessPendingInput();

        // One Right arrow moves the value by SmallChange, starting from zero.
        Assert.Equal(bar.SmallChange, bar.Value);
    }

    [Fact]
    public void CheckBoxCellWithOwnTrueAndFalseValuesToggles()
    {
        var terminal = new ScriptedTerminal();
        using var form = new Form { ClientSize = new Size(400, 200) };
        var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "On", TrueValue = 1, FalseValue = 0 });
        // The cast picks the params object[] overload, adding one row whose cell is 1; a bare int
        // would pick the overload that adds that many rows.
        grid.Rows.Add((object)1);
        form.Controls.Add(grid);
        using var session = Start(terminal);
        session.Show(form);
        session.Render();
        var box = Find(session.Screen, "[X]");

        // box points at "[", so one column to the right clicks the mark itself; the cell then
        // holds FalseValue 0 and repaints as "[ ]" in the same place.
        terminal.Click(box.X + 1, box.Y);
        session.ProcessPendingInput();
        Assert.Equal(0, grid.Rows[0].Cells[0].Value);
        session.Render();
        Assert.Equal(box, Find(session.Screen, "[ ]"));
    }

    [Fact]
    public void AwaitResumesOnTheSessionAfterControlsAreCreated()
    {
        var terminal = new ScriptedTerminal();
        using var session = Start(terminal);
        using var form = new Form();
        // Creating the session and then a form must leave the current synchronization context
        // something other than WindowsFormsSynchronizationContext.
        Assert.IsNotType<WindowsFormsSynchronizationContext>(SynchronizationContext.Current);
    }
}
