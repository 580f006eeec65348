/*
 * Builds a modal prompt for one line of text. A three-row table stacks the prompt label, a text
 * box pre-filled with the given value, and a row of accept and cancel buttons. Each button's
 * DialogResult closes the modal form, and Value reads the text box afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// A modal dialog asking for a single line of text, optionally pre-filled.
/// </summary>
public sealed class RendarenTextInputDialog : RendarenDialog
{
    private readonly TextBox input;

    public string Value => input.Text;

    /// <summary>
    /// Opens with an empty title, prompt and starting value.
    /// </summary>
    public RendarenTextInputDialog() : this("", "", "", UiStrings.Message_OK, UiStrings.Message_Cancel)
    {
    }

    public RendarenTextInputDialog(string title, string prompt, string value, string acceptText,
        string cancelText)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(440, 170);
        MinimumSize = new Size(320, 200);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            ColumnCount = 1,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle());
        // The last row takes all remaining height, so the button row docked to its bottom stays at
        // the form's lower edge as it resizes.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(new Label
        {
            Text = prompt,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 10)
        }, 0, 0);

		input = new TextBox
		{
			Text = value,
			Dock = DockStyle.Fill,
			Margin = Padding.Empty
		};
		layout.Controls.Add(input, 0, 1);

		var buttons = new FlowLayoutPanel
		{
			Dock = DockStyle.Bottom,
			AutoSize = true,
			FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false
		};

		// Only a null caption falls back to the shared string; an empty one is kept as given.
		var cancel = new RendarenButton
		{
			Text = cancelText ?? UiStrings.Message_Cancel,
			AutoSize = true,
			DialogResult = DialogResult.Cancel
		};

		var ok = new RendarenButton
		{
			Text = acceptText ?? UiStrings.Message_OK,
			AutoSize = true,
			Accent = true,
			DialogResult = DialogResult.OK
		};

        // With right-to-left flow the first control added sits rightmost, so Cancel ends up at the
        // right edge with OK to its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 0, 2);

        Controls.Add(layout);

        // Enter triggers OK and Escape triggers Cancel.
        AcceptButton = ok;
        CancelButton = cancel;

        // Focus and select-all run once the form is visible, so typing replaces the pre-filled
        // value.
        Shown += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
    }
}
