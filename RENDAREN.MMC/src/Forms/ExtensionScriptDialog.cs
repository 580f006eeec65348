/*
 * Builds a dialog that collects text values for an extension script's parameters, checks them,
 * asks for permission and optional confirmation, then runs the script asynchronously and shows its
 * output. The constructor lays out a header describing the computer and selection, a scrolling
 * field list, an output area hidden until a run, and a footer with Run and Close buttons, and
 * wires local functions as event handlers. The running flag and the shared cancellation source
 * link the Run handler to Close and to form closing: during a run, closing cancels the script and
 * is deferred until the run ends. Theme colours are applied on load and on every theme change
 * until disposal unsubscribes.
 */
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Forms;

internal sealed class ExtensionScriptDialog : RendarenDialog
{
	/// <summary>
	/// Cancelled by the Close button during a run, by a close request during a run, and by Dispose.
	/// </summary>
	private readonly CancellationTokenSource cancellation = new();
	private readonly TextBox output = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
	private readonly RendarenButton run = new() { Text = Strings.Extensions_Run, AutoSize = true };
	private readonly RendarenButton close = new() { Text = Strings.Extensions_Close, AutoSize = true };
	private readonly Font headingFont = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 12, FontStyle.Bold);
	private readonly ToolTip details = new();
	private readonly List<Label> mutedLabels = [];
	/// <summary>
	/// Sits first in the field list and is shown only after a failed validation.
	/// </summary>
	private readonly Label validation = new() { AutoSize = true, Visible = false, Margin = new Padding(0, 0, 0, 16) };
	private bool running;
	/// <summary>
	/// Set when the form is asked to close mid-run, so the Run handler's finally block closes it
	/// once the script stops.
	/// </summary>
	private bool closeWhenFinished;
	/// <summary>
	/// Goes from 0 to 1 once, so the cleanup in Dispose runs a single time.
	/// </summary>
	private int cleanupStarted;

	public bool Succeeded { get; private set; }
	/// <summary>
	/// Becomes true as soon as the run starts, even if it is then cancelled or throws, while
	/// Succeeded comes only from a returned result.
	/// </summary>
	public bool WasExecuted { get; private set; }

	public ExtensionScriptDialog(ExtensionCatalog catalog, ExtensionScript script, ExtensionContext context)
	{
		Text = script.Title;
		Font = SystemFonts.MessageBoxFont;
		// Height grows 95 per parameter within 440..620, e.g. 2 parameters give 260+190=450, 5
		// give 735 and are clamped to 620, and none gives 440.
		ClientSize = new Size(700, Math.Clamp(260 + script.Parameters.Count * 95, 440, 620));
		MinimumSize = new Size(560, 420);
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;

		// Header: title, target, and computer. Dock.Top + AutoSize keeps wrapped text from colliding.
		var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(24, 20, 24, 12) };
		var title = new Label { Text = script.Title, Font = headingFont, AutoSize = true, Margin = new Padding(0, 0, 0, 8), UseMnemonic = false };
		details.SetToolTip(title, script.FilePath);
		header.Controls.Add(title);
		var computer = new Label { Text = string.Format(Strings.Extensions_Computer, context.Computer ?? Strings.Extensions_UnknownComputer), AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
		header.Controls.Add(computer);
		mutedLabels.Add(computer);
		// One selected item shows its path; any other count, including zero, shows the formatted
		// count.
		var itemText = context.Selection.Length == 1 ? context.Selection[0].Path : string.Format(Strings.Extensions_SelectedItems, context.Selection.Length);
		var selectedItem = new Label { Text = itemText, AutoSize = true, Margin = Padding.Empty, UseMnemonic = false };
		details.SetToolTip(selectedItem, string.Join(Environment.NewLine, context.Selection.Select(item => item.Path)));
		header.Controls.Add(selectedItem);
		mutedLabels.Add(selectedItem);

		// Middle: scrollable fields on top, output at bottom (hidden until the script runs).
		var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 8, 24, 8) };
		var outputSection = new Panel { Dock = DockStyle.Bottom, Height = 200, Visible = false, Padding = new Padding(0, 12, 0, 0) };
		var outputCaption = new Label { Text = Strings.Extensions_Output, Dock = DockStyle.Top, Height = 28 };
		output.BorderStyle = BorderStyle.FixedSingle;
		// WinForms docks the last-added control first, so the caption takes the top and the output
		// box fills what remains; the same order lets the scroller fill above the output section,
		// and lets the body fill between header and footer.
		outputSection.Controls.Add(output);
		outputSection.Controls.Add(outputCaption);

		var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
		var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = Padding.Empty };
		fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		fields.Controls.Add(validation);
		scroller.Controls.Add(fields);
		middle.Controls.Add(scroller);
		middle.Controls.Add(outputSection);

		var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(24, 12, 24, 16) };
		footer.Paint += (_, e) =>
		{
			using var pen = new Pen(AppTheme.Separator);
			e.Graphics.DrawLine(pen, footer.Padding.Left, 0, footer.Width - footer.Padding.Right, 0);
		};
		// Flowing right to left puts Close, added first, at the far right with Run to its left.
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
		close.MinimumSize = run.MinimumSize = new Size(104, 32);
		close.Margin = Padding.Empty;
		run.Margin = new Padding(0, 0, 8, 0);
		buttons.Controls.Add(close);
		buttons.Controls.Add(run);
		footer.Controls.Add(buttons);
		if (script.Parameters.Any(parameter => parameter.Required))
		{
			var required = new Label { Text = Strings.Extensions_RequiredFields, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
			footer.Controls.Add(required);
			// Moving the fill label to the front makes it dock after the right-docked buttons, so
			// it takes only the space left of them.
			required.BringToFront();
			mutedLabels.Add(required);
		}

		Controls.Add(middle);
		Controls.Add(header);
		Controls.Add(footer);

		// Names match case-insensitively, so two parameters whose names differ only by case make
		// Add throw.
		var inputs = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
		foreach (var parameter in script.Parameters)
		{
			var name = parameter.Name;
			// Help is shown only when it is not blank and is not just the parameter name again,
			// ignoring case and surrounding spaces.
			var showsDistinctHelp = !string.IsNullOrWhiteSpace(parameter.HelpMessage) && !string.Equals(parameter.HelpMessage.Trim(), name, StringComparison.OrdinalIgnoreCase);
			fields.Controls.Add(new Label { Text = name + (parameter.Required ? " *" : ""), AutoSize = true, Margin = new Padding(0, 0, 0, 6), UseMnemonic = false });
			// A field followed by help gets a small gap, and the help label carries the 20-pixel
			// gap, so spacing between fields stays the same either way.
			var input = new TextBox { Dock = DockStyle.Fill, MaxLength = 4096, Text = parameter.DefaultValue ?? "", BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, showsDistinctHelp ? 6 : 20), AccessibleName = name };
			fields.Controls.Add(input);
			inputs.Add(name, input);
			if (showsDistinctHelp)
			{
				var help = new Label { Text = parameter.HelpMessage, AutoSize = true, Margin = new Padding(0, 0, 0, 20), UseMnemonic = false };
				fields.Controls.Add(help);
				mutedLabels.Add(help);
			}
		}
		if (inputs.Count == 0)
		{
			var none = new Label { Text = Strings.Extensions_NoParameters, AutoSize = true };
			fields.Controls.Add(none);
			mutedLabels.Add(none);
		}

		void allowReadableText()
		{
			const int minimumTextWidth = 120;
			// The scrollbar width is subtracted whether or not it is showing, e.g. a 600-pixel
			// scroller with a 17-pixel scrollbar gives 579, and a very narrow one still gets 120;
			// a height of 0 leaves label height unlimited so text wraps.
			int textWidth = Math.Max(minimumTextWidth, scroller.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
			foreach (var label in fields.Controls.OfType<Label>()) label.MaximumSize = new Size(textWidth, 0);
			// The header is a borderless TableLayoutPanel too; measuring its
			// full ClientSize.Width lets long paths cover its right edge.
			foreach (var label in header.Controls.OfType<Label>())
			{
				int truthfulTextWidth = Math.Max(minimumTextWidth, header.ClientSize.Width - header.Padding.Horizontal);
				label.MaximumSize = new Size(truthfulTextWidth, 0);
			}
		}
		scroller.SizeChanged += (_, _) => allowReadableText();
		header.SizeChanged += (_, _) => allowReadableText();

		void showOutput()
		{
			if (ClientSize.Height < 580) ClientSize = new Size(ClientSize.Width, 580);
			// Adding the non-client height turns the 580 client height into an outer minimum, e.g.
			// 39 pixels of border and caption give 619.
			MinimumSize = new Size(MinimumSize.Width, Math.Max(MinimumSize.Height, 580 + Height - ClientSize.Height));
			outputSection.Visible = true;
		}

		async void run_Click(object? sender, EventArgs e)
		{
			IReadOnlyDictionary<string, string> fieldValues;
			// Validation failures arrive as InvalidDataException and are shown in the validation
			// label instead of running anything.
			try { fieldValues = script.ValidateParameters(inputs.ToDictionary(pair => pair.Key, pair => pair.Value.Text)); }
			catch (InvalidDataException ex)
			{
				validation.Text = ex.Message;
				validation.Visible = true;
				// Focuses the first required field left blank, if any.
				var missing = script.Parameters.FirstOrDefault(parameter => parameter.Required && string.IsNullOrWhiteSpace(inputs[parameter.Name].Text));
				if (missing != null) inputs[missing.Name].Focus();
				return;
			}
			// A refused permission returns without any message from this handler.
			if (!RendarenPermissions.Demand(this, "mmc.write", script.Title)) return;
			var selected = string.Join(Environment.NewLine, context.Selection.Select(item => item.Path));
			string values = fieldValues.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, fieldValues.Select(pair => pair.Key + ": " + pair.Value));
			// No is the default button, and any answer but Yes abandons the run.
			if (script.Confirm && RendarenMessageBox.Show(this, string.Format(Strings.Extensions_Confirm, script.Title, selected + values), script.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
			validation.Visible = false;
			showOutput();
			output.Text = Strings.Extensions_Running;
			// Run is never re-enabled, so the script runs at most once per dialog.
			run.Enabled = false;
			running = true;
			close.Text = Strings.Extensions_Cancel;
			foreach (var input in inputs.Values) input.ReadOnly = true;
			try
			{
				// Set before the await so callers see an attempted run even if RunAsync throws.
				WasExecuted = true;
				var result = await ExtensionRunner.RunAsync(catalog, script, context, cancellation.Token, fieldValues);
				Succeeded = result.Succeeded;
				output.Text = (result.Succeeded ? Strings.Extensions_Succeeded : Strings.Extensions_Failed) + Environment.NewLine + result.Output;
			}
			catch (OperationCanceledException) { output.Text = Strings.Extensions_Canceled; }
			catch (Exception ex) when (ex is not OutOfMemoryException) { output.Text = Strings.Extensions_Failed + Environment.NewLine + ex.Message; }
			finally
			{
				// Cleared before Close so the FormClosing handler no longer blocks the close.
				running = false;
				close.Text = Strings.Extensions_Close;
				if (closeWhenFinished) Close();
			}
		}
		run.Click += run_Click;
		// During a run the button acts as Cancel; otherwise it closes.
		close.Click += (_, _) => { if (running) cancellation.Cancel(); else Close(); };
		// Covers every close path during a run, including the caption button and Escape, by
		// cancelling the close and requesting cancellation instead.
		FormClosing += (_, e) => { if (running) { e.Cancel = true; closeWhenFinished = true; cancellation.Cancel(); } };
		AcceptButton = run;
		CancelButton = close;
		// Without this, the cancel button could close the dialog by itself, bypassing the running
		// check in its click handler.
		close.DialogResult = DialogResult.None;
		// With no parameters there is no input, and nothing is focused.
		Shown += (_, _) => (inputs.Values.FirstOrDefault())?.Focus();
		Load += (_, _) => ApplyTheme();
		// A static event keeps this form reachable, so Dispose removes the handler.
		AppTheme.ThemeChanged += ApplyTheme;
		AutoScaleDimensions = new SizeF(96, 96);
		AutoScaleMode = AutoScaleMode.Dpi;
	}

	private void ApplyTheme()
	{
		AppTheme.Apply(this);
		// Applied after AppTheme.Apply so these labels keep the muted colour over whatever the
		// theme sets.
		foreach (var label in mutedLabels) label.ForeColor = AppTheme.GrayText;
		validation.ForeColor = AppTheme.SuitePalette.Danger;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && Interlocked.Exchange(ref cleanupStarted, 1) == 0)
		{
			AppTheme.ThemeChanged -= ApplyTheme;
			// Cancelling before disposal signals any run still in progress to stop.
			cancellation.Cancel();
			cancellation.Dispose();
			details.Dispose();
			headingFont.Dispose();
		}
		base.Dispose(disposing);
	}
}
