/*
 * Builds the themed message form: it maps a button set to its dialog results and makes one button
 * per result, plus an optional help button. It lays the icon, text and button row out in a two-row
 * table, then sizes the form from the measured text and the button widths. It also picks the
 * accept and cancel buttons and fills CopyText with a plain-text copy of the dialog.
 */
namespace RENDAREN.UI.WinForms;

public static partial class RendarenMessageBox
{
	// The results each button set offers, in order, and the result Escape or closing gives (None: neither is allowed).
	private static (DialogResult[] Results, DialogResult Dismissal) Choices(MessageBoxButtons buttons) => (int)buttons switch
	{
		1 => ([DialogResult.OK, DialogResult.Cancel], DialogResult.Cancel),
		2 => ([DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore], DialogResult.None),
		3 => ([DialogResult.Yes, DialogResult.No, DialogResult.Cancel], DialogResult.Cancel),
		4 => ([DialogResult.Yes, DialogResult.No], DialogResult.None),
		5 => ([DialogResult.Retry, DialogResult.Cancel], DialogResult.Cancel),
		6 => ([DialogResult.Cancel, (DialogResult)10, (DialogResult)11], DialogResult.Cancel),
		_ => ([DialogResult.OK], DialogResult.OK),
	};

	private static MessageForm Create(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
		MessageBoxDefaultButton defaultButton, MessageBoxOptions options, bool showHelp)
	{
		// The dismissal result is passed to the form, and also selects the cancel button further
		// down.
		var (results, dismissal) = Choices(buttons);
		var form = new MessageForm
		{
			Text = caption, Dismissal = dismissal, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
			StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent, KeyPreview = true,
			Font = SystemFonts.MessageBoxFont ?? Control.DefaultFont,
		};
		// RtlReading mirrors both the reading order and the layout of the form.
		if ((options & MessageBoxOptions.RtlReading) != 0) { form.RightToLeft = RightToLeft.Yes; form.RightToLeftLayout = true; }
		var choices = results.Select(result => new RendarenButton
		{
			Text = Caption(result), DialogResult = result, AutoSize = true, MinimumSize = new Size(88, 30), Margin = new Padding(8, 0, 0, 0),
		}).ToList();
		// The help button has no DialogResult, so clicking it asks for help but does not close the
		// form.
		if (showHelp)
		{
			var help = new RendarenButton { Icon = LineIcon.Help, AccessibleName = "Help", Size = new Size(36, 30), Margin = new Padding(8, 0, 0, 0) };
			help.Click += (_, _) => form.RequestHelp();
			choices.Add(help);
		}
		form.Choices = [.. choices];
		// UseMnemonic is off so that an ampersand in the message shows as typed.
		var label = new Label
		{
			Text = text, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 16), UseMnemonic = false,
			TextAlign = (options & MessageBoxOptions.RightAlign) != 0 ? ContentAlignment.TopRight : ContentAlignment.TopLeft,
		};
		var picture = new PictureBox { Size = new Size(32, 32), Margin = new Padding(0, 0, 16, 0), Visible = icon != MessageBoxIcon.None };
		picture.Image = icon switch
		{
			MessageBoxIcon.Error => SystemIcons.Error.ToBitmap(),
			MessageBoxIcon.Warning => SystemIcons.Warning.ToBitmap(),
			MessageBoxIcon.Question => SystemIcons.Question.ToBitmap(),
			MessageBoxIcon.Information => SystemIcons.Information.ToBitmap(),
			_ => null,
		};
		var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
		// In a right-to-left flow the first control added sits rightmost. Adding in reverse
		// therefore shows the results left to right, with the help button at the far right.
		for (var i = form.Choices.Length - 1; i >= 0; i--) row.Controls.Add(form.Choices[i]);
		var layout = new MessageLayout
		{
			MessageText = text, MessageIcon = icon, Options = options, Choices = form.Choices, Dock = DockStyle.Fill,
			ColumnCount = 2, RowCount = 2, Padding = new Padding(20, 18, 20, 14),
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.Controls.Add(picture, 0, 0);
		layout.Controls.Add(label, 1, 0);
		layout.Controls.Add(row, 0, 1);
		layout.SetColumnSpan(row, 2);
		form.Controls.Add(layout);
		// The text wraps at 440 pixels. The height allows 52 pixels for padding and fits a 32
		// pixel icon, and the width adds 48 for the icon column plus 40 for the side padding.
		var measured = TextRenderer.MeasureText(text, form.Font, new Size(440, 0), TextFormatFlags.WordBreak);
		var buttonsWidth = choices.Sum(button => Math.Max(88, button.PreferredSize.Width) + 8);
		var textHeight = Math.Max(measured.Height, icon == MessageBoxIcon.None ? 0 : 32) + 52;
		form.ClientSize = new Size(Math.Max(buttonsWidth, measured.Width + (icon == MessageBoxIcon.None ? 0 : 48)) + 40, textHeight + 30);
		// The themed buttons can end up taller than 30: the text keeps its measured height.
		row.SizeChanged += (_, _) => { if (form.IsHandleCreated) form.BeginInvoke(() => form.ClientSize = new Size(form.ClientSize.Width, textHeight + row.Height)); };
		// Default-button values step by 256, so shifting by 8 gives a zero-based index. It is
		// clamped to the last button, so Button3 on a two-button set selects the second button.
		var index = Math.Min((int)defaultButton >> 8, results.Length - 1);
		form.AcceptButton = form.Choices[index];
		form.ActiveControl = form.Choices[index];
		// Sets without a dismissal result get no cancel button, so Escape does not map to any
		// choice.
		if (dismissal != DialogResult.None) form.CancelButton = form.Choices[Array.IndexOf(results, dismissal)];
		var line = new string('-', 27) + Environment.NewLine;
		// The copy lists the caption, the text and the button captions without ampersands, each
		// block between dashed lines.
		form.CopyText = line + caption + Environment.NewLine + line + text + Environment.NewLine + line +
			string.Join("   ", results.Select(result => Caption(result).Replace("&", ""))) + Environment.NewLine + line;
		return form;
	}
}
