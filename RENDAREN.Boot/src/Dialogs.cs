/*
 * Builds four modal WinForms dialogs on the RendarenDialog base: a read-only text viewer, a
 * repairs chooser, a generic line picker and a store picker. Each one lays out docked controls in
 * code and gives its buttons DialogResult values, so ShowDialog returns OK or Cancel. The caller
 * then reads the answer from a Chosen property after the dialog closes. In the repairs dialog, the
 * two lists clear each other's selection, so the explanation pane and the copy and choose buttons
 * follow one item at a time.
 */
using System.ComponentModel;
using System.Management;
using System.Security.Principal;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Boot;

/// <summary>
/// A dialog showing a table of text (the BCD lines, the discovered copies), copyable.
/// </summary>
static class TextDialog {
    /// <summary>
    /// Returns OK from the accept button, or Cancel from the optional cancel button. When no cancel
    /// text is given, Escape presses the accept button too, so Escape also returns OK.
    /// </summary>
    public static DialogResult Show(
        IWin32Window? owner,
        string title, string intro, string body, string accept, string? cancel = null)
    {
        // The using statement disposes the form and the controls added to it once ShowDialog
        // returns.
        using var dialog = new RendarenDialog {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(720, 420),
            MinimumSize = new Size(480, 300),
            Font = SystemFonts.MessageBoxFont,
        };

        var lead = new Label {
            Text = intro,
            Dock = DockStyle.Top, AutoSize = false, Height = 64,
            Padding = new Padding(16, 14, 16, 0),
        };

        // No word wrap, scroll bars both ways and a monospaced font keep the columns of tabular
        // text lined up.
        var text = new TextBox {
            Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false,
            Text = body, Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9.5f),
        };

        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 52, Padding = new Padding(12, 10, 12, 10),
        };
        var ok = new RendarenButton {
            Text = accept, DialogResult = DialogResult.OK,
            AutoSize = true, MinimumSize = new Size(110, 30),
        };
        var copy = new RendarenButton {
            Text = Strings.TechnicalDetails_Copy, AutoSize = true,
            MinimumSize = new Size(110, 30),
        };
        // The text lands on the clipboard only when the user asks.
        copy.Click += (_, _) => {
            // A clipboard held by another process makes SetText throw ExternalException. It is
            // swallowed so a failed copy leaves the dialog open rather than crashing it.
            try { Clipboard.SetText(text.Text); }
            catch (System.Runtime.InteropServices.ExternalException) { }
        };
        // With RightToLeft flow the first control added sits rightmost: the accept button, then
        // cancel, then Copy on the left.
        buttons.Controls.Add(ok);
        if (cancel != null)
            buttons.Controls.Add(new RendarenButton {
                Text = cancel, DialogResult = DialogResult.Cancel,
                AutoSize = true, MinimumSize = new Size(110, 30),
            });
        buttons.Controls.Add(copy);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0) };
        middle.Controls.Add(text);

        // WinForms docks controls from the back of the z-order forward. Adding the Fill panel
        // first puts it in front, so the Top label and Bottom buttons take their space before the
        // text fills the rest.
        dialog.Controls.AddRange([middle, buttons, lead]);
        dialog.AcceptButton = ok;
        // Controls[1] is the cancel button only because it was added second. With no cancel text,
        // the accept button doubles as the Escape target.
        dialog.CancelButton = cancel == null ? ok : (IButtonControl)buttons.Controls[1];
        // On Shown, the text box's selection is cleared so the body isn't shown highlighted. Focus
        // goes to the accept button so Enter confirms.
        dialog.Shown += (_, _) => {
            text.SelectionLength = 0;
            ok.Focus();
        };
        return dialog.ShowDialog(owner);
    }
}

/// <summary>
/// The findings and what each would take to put right: the fixes that change the store,
/// ticked unless risky, and those that are done by a command, which can be copied. A fix
/// that asks for a choice is handed back to the caller.
/// </summary>
sealed class RepairsDialog : RendarenDialog {
    readonly CheckedListBox changes;
    readonly ListBox commands;
    readonly TextBox explanation;

    /// <summary>
    /// Change repairs go in a checked list, ticked by default unless marked risky. Command repairs
    /// go in a plain list. The optional choose callback receives repairs that carry options;
    /// without it, the choose button never appears.
    /// </summary>
    public RepairsDialog(
        IReadOnlyList<(BcdEntry Entry, BootFinding Finding)> changeRepairs,
        IReadOnlyList<(BcdEntry Entry, BootFinding Finding)> commandRepairs,
        Action<BootRepair>? choose = null)
    {
        Text = Strings.Repair_Title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(760, 520);
        MinimumSize = new Size(560, 420);

        Label Caption(string text)
            => new() { Text = text, AutoSize = true, Margin = new Padding(0, 6, 0, 4) };

        changes = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        foreach (var repair in changeRepairs)
            changes.Items.Add(new Item(repair), !repair.Finding.Repair!.Risky);

        commands = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var repair in commandRepairs)
            commands.Items.Add(new Item(repair));

        explanation = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
        };

        var buttons = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Dock = DockStyle.Bottom, Margin = new Padding(0, 8, 0, 0),
        };
        // Apply is disabled when there are no change repairs. Its OK result closes the dialog, and
        // the caller then reads Chosen.
        var apply = new RendarenButton {
            Text = Strings.Repair_MarkPending, AutoSize = true,
            MinimumSize = new Size(140, 30), DialogResult = DialogResult.OK,
            Enabled = changeRepairs.Count > 0,
        };
        var close = new RendarenButton {
            Text = Strings.TechnicalDetails_Close, AutoSize = true,
            MinimumSize = new Size(110, 30), DialogResult = DialogResult.Cancel,
        };
        var copy = new RendarenButton {
            Text = Strings.Repair_CopyCommand, AutoSize = true,
            MinimumSize = new Size(140, 30), Enabled = false,
        };
        copy.Click += (_, _) => {
            // The pattern matches only a selected command item whose repair has a non-null
            // Command, so Copy does nothing otherwise.
            if (commands.SelectedItem is Item { Repair.Finding.Repair.Command: { } command })
                try { Clipboard.SetText(command); }
                catch (System.Runtime.InteropServices.ExternalException) { }
        };
        var pick = new RendarenButton {
            Text = Strings.Repair_Choose, AutoSize = true,
            MinimumSize = new Size(140, 30), Visible = false,
        };

        // Right to left this reads close, apply, copy, then the choose button on the far left.
        buttons.Controls.AddRange([close, apply, copy, pick]);
        AcceptButton = apply;
        CancelButton = close;

        // Fills the explanation pane with the finding text, a blank line, the repair explanation
        // and, if there is one, another blank line and the command. A null item clears the pane.
        // It also sets whether Copy is enabled and Choose visible for this item.
        void Select(Item? item)
        {
            explanation.Text = item is null
                ? ""
                : item.Repair.Finding.Text + Environment.NewLine + Environment.NewLine
                  + item.Repair.Finding.Repair.Explanation
                  + (item.Repair.Finding.Repair.Command is { } command
                     ? Environment.NewLine + Environment.NewLine + command
                     : "");
            copy.Enabled = item is { Repair.Finding.Repair.Command: not null };
            pick.Visible = item is { Repair.Finding.Repair.Options: not null } && choose != null;
        }
        pick.Click += (_, _) => {
            // The commands list is checked first, then the change list. Because each list's
            // selection handler clears the other, normally only one holds a selection. The dialog
            // stays open while the callback runs.
            if ((commands.SelectedItem ?? changes.SelectedItem) is Item { Repair.Finding.Repair: { Options: not null } repair } && choose != null)
                choose(repair);
        };
        // Clearing the other list raises its SelectedIndexChanged with nothing selected. The `is
        // Item` guards in both handlers keep that from calling Select(null) and blanking the pane.
        changes.SelectedIndexChanged += (_, _) => {
            if (changes.SelectedItem is Item item) {
                commands.ClearSelected();
                Select(item);
            }
        };
        commands.SelectedIndexChanged += (_, _) => {
            if (commands.SelectedItem is Item item) {
                changes.ClearSelected();
                Select(item);
            }
        };

        // Seven rows: auto-sized captions and button bar, with the change list, command list and
        // explanation sharing the leftover height 45, 25 and 30 percent.
        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
            Padding = new Padding(14, 12, 14, 10),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(Caption(changeRepairs.Count > 0
            ? Strings.Repair_ChangesCaption : Strings.Repair_NoChanges), 0, 0);
        layout.Controls.Add(changes, 0, 1);
        layout.Controls.Add(Caption(commandRepairs.Count > 0
            ? Strings.Repair_CommandsCaption : Strings.Repair_NoCommands), 0, 2);
        layout.Controls.Add(commands, 0, 3);
        layout.Controls.Add(Caption(Strings.Repair_Explanation), 0, 4);
        layout.Controls.Add(explanation, 0, 5);
        layout.Controls.Add(buttons, 0, 6);

        Controls.Add(layout);
    }

    /// <summary>
    /// Returns a fresh list of the ticked repairs in list order, including risky ones the user
    /// ticked. Meant to be read after ShowDialog returns OK.
    /// </summary>
    public IReadOnlyList<(BcdEntry Entry, BootFinding Finding)> Chosen
        => changes.CheckedItems.Cast<Item>().Select(i => i.Repair).ToList();

    /// <summary>
    /// Overrides the initial risky-based ticks. Every change item is set to the predicate's answer,
    /// so items it rejects end up unticked.
    /// </summary>
    internal void Tick(Func<BootFinding, bool> which)
    {
        for (int i = 0; i < changes.Items.Count; i++)
            changes.SetItemChecked(i, which(((Item)changes.Items[i]).Repair.Finding));
    }

    /// <summary>
    /// Wraps an entry and finding pair for the list boxes. ToString gives the displayed line: the
    /// entry title, a colon, the repair title and a warning sign when the repair is risky.
    /// </summary>
    sealed record Item((BcdEntry Entry, BootFinding Finding) Repair)
    {
        public override string ToString() => BcdTypes.Title(Repair.Entry) + ": " + Repair.Finding.Repair!.Title
                                             + (Repair.Finding.Repair.Risky ? "  ⚠" : "");
    }
}

/// <summary>
/// A list of lines to pick one from.
/// </summary>
sealed class ChoiceDialog : RendarenDialog {
    readonly ListBox choices;

    /// <summary>
    /// Shows the given strings in a list. OK stays disabled until a line is selected, and the
    /// answer is the selected index.
    /// </summary>
    public ChoiceDialog(string title, string intro, IReadOnlyList<string> items)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(640, 320);
        MinimumSize = new Size(480, 260);

        choices = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // ListBox.Items.AddRange takes object[], hence the Cast.
        choices.Items.AddRange(items.Cast<object>().ToArray());

        var lead = new Label {
            Text = intro, Dock = DockStyle.Top, Height = 72,
            Padding = new Padding(14, 12, 14, 0),
        };

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 14, 0) };
        middle.Controls.Add(choices);

        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 52, Padding = new Padding(12, 10, 12, 10),
        };
        var ok = new RendarenButton {
            Text = Strings.Prompt_Ok, DialogResult = DialogResult.OK,
            AutoSize = true, MinimumSize = new Size(110, 30), Enabled = false,
        };
        // Right to left, Cancel sits rightmost with OK to its left.
        buttons.Controls.AddRange([
            new RendarenButton {
                Text = Strings.Apply_Cancel, DialogResult = DialogResult.Cancel,
                AutoSize = true, MinimumSize = new Size(110, 30),
            },
            ok,
        ]);

        Controls.AddRange([middle, buttons, lead]);
        AcceptButton = ok;
        choices.SelectedIndexChanged += (_, _) => ok.Enabled = choices.SelectedIndex >= 0;
        // Double-clicking a line is an answer, like the button.
        choices.DoubleClick += (_, _) => {
            // Setting DialogResult on a form shown with ShowDialog closes it with that result.
            if (choices.SelectedIndex >= 0)
                DialogResult = DialogResult.OK;
        };
    }

    /// <summary>The chosen line, by index.</summary>
    public int? Chosen => choices.SelectedIndex < 0 ? null : choices.SelectedIndex;
}

/// <summary>
/// The stores that were found, to pick one to open.
/// </summary>
sealed class StoreChoiceDialog : RendarenDialog {
    readonly ListBox stores;

    /// <summary>
    /// When stores were found, the first is preselected so Open works at once. With none found, the
    /// intro switches to the no-stores text and Open stays disabled, leaving only Cancel.
    /// </summary>
    public StoreChoiceDialog(IReadOnlyList<StoreLocation> found)
    {
        Text = Strings.Open_FindTitle;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(640, 340);
        MinimumSize = new Size(480, 280);

        stores = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // With no DisplayMember set, each line shows the StoreLocation's ToString.
        stores.Items.AddRange(found.Cast<object>().ToArray());
        if (stores.Items.Count > 0)
            stores.SelectedIndex = 0;

        var lead = new Label {
            Text = found.Count > 0 ? Strings.Open_FindIntro : Strings.Open_FindNone,
            Dock = DockStyle.Top, Height = 56, Padding = new Padding(14, 12, 14, 0),
        };

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 14, 0) };
        middle.Controls.Add(stores);

        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 52, Padding = new Padding(12, 10, 12, 10),
        };
        var use = new RendarenButton {
            Text = Strings.Open_Open, DialogResult = DialogResult.OK,
            AutoSize = true, MinimumSize = new Size(110, 30), Enabled = found.Count > 0,
        };
        buttons.Controls.AddRange([
            new RendarenButton {
                Text = Strings.Apply_Cancel, DialogResult = DialogResult.Cancel,
                AutoSize = true, MinimumSize = new Size(110, 30),
            },
            use,
        ]);

        Controls.AddRange([middle, buttons, lead]);
        AcceptButton = use;
        // Double-clicking a copy is an answer, like the button.
        stores.DoubleClick += (_, _) => {
            // Double-clicking a store closes the dialog with OK, the same answer as the Open
            // button.
            if (stores.SelectedItem != null)
                DialogResult = DialogResult.OK;
        };
    }

    /// <summary>
    /// The `as` cast yields null when nothing is selected.
    /// </summary>
    public StoreLocation? Chosen => stores.SelectedItem as StoreLocation;
}
