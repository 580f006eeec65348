/*
 * Shows a message box as a terminal dialog built from an ordinary Form. Show builds a
 * MessageBoxForm and returns what session.ShowDialog returns for it. The form turns the buttons
 * value into a list of DialogResults and word-wraps the text. It then lays out a label and a
 * centred row of buttons in cell units, converted to pixels through CellMetrics. OnFormClosing
 * maps an Escape or close with no Cancel button to the only result, or refuses it.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TextForms;

internal static class TextMessageBox
{
    public static DialogResult Show(
        TerminalSession session,
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxDefaultButton defaultButton)
    {
        // Null text or caption becomes an empty string; the form is disposed once ShowDialog
        // returns.
        using var dialog = new MessageBoxForm(
            text ?? string.Empty,
            caption ?? string.Empty,
            buttons,
            defaultButton,
            session.Options.CellScale);
        return session.ShowDialog(dialog);
    }

    private sealed class MessageBoxForm : Form
    {
        /// <summary>
        /// Text lines are wrapped at 60 characters, and buttons are two cells apart.
        /// </summary>
        private const int MaxTextWidth = 60;
        private const int ButtonGap = 2;
        /// <summary>
        /// _hasCancel and _onlyResult are read by OnFormClosing; _onlyResult stays None unless
        /// there is exactly one button.
        /// </summary>
        private readonly bool _hasCancel;
        private readonly DialogResult _onlyResult;

        public MessageBoxForm(
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxDefaultButton defaultButton,
            SizeF cellScale)
        {
            // Auto scaling is off so the pixel sizes set from cell counts below stay as set.
            AutoScaleMode = AutoScaleMode.None;
            var metrics = CellMetrics.Create(this, cellScale, false);
            DialogResult[] results = GetResults(buttons);
            _hasCancel = Array.IndexOf(results, DialogResult.Cancel) >= 0;
            _onlyResult = results.Length == 1 ? results[0] : DialogResult.None;
            List<string> lines = Wrap(text, MaxTextWidth);
            string[] captions = Array.ConvertAll(results, GetCaption);
            // A button is as wide as the longest caption without '&' plus 4 cells, and at least
            // 10: English YesNoCancel gives "Cancel" (6) + 4 = 10, so the row takes 3 * 10 + 2 * 2
            // = 34 cells.
            int buttonWidth = Math.Max(10, captions.Max(c => c.Replace("&", string.Empty).Length) + 4);
            int buttonRowWidth = results.Length * buttonWidth + (results.Length - 1) * ButtonGap;
            // The client area fits the button row, the longest line and the caption plus 4, all in
            // cells; Wrap always returns at least one line, so Max has input.
            int clientWidth = Math.Max(Math.Max(buttonRowWidth, lines.Max(static line => line.Length)), caption.Length + 4);

            SuspendLayout();
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // Two cells of margin on each side; the rows are a top margin, the text, a blank row,
            // the buttons and a bottom row.
            ClientSize = new Size(metrics.ToPixelsX(clientWidth + 4), metrics.ToPixelsY(lines.Count + 4));
            Controls.Add(new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                Text = string.Join(Environment.NewLine, lines),
                Location = new Point(metrics.ToPixelsX(2), metrics.ToPixelsY(1)),
            });
            // Centres the row: with clientWidth 40 and a 34-cell row, the first button starts at
            // column 2 + 3 = 5.
            int left = 2 + (clientWidth - buttonRowWidth) / 2;
            // The default is clamped to the last button, so Button3 on OKCancel selects Cancel.
            int defaultIndex = Math.Min(results.Length - 1, defaultButton switch
            {
                MessageBoxDefaultButton.Button2 => 1,
                MessageBoxDefaultButton.Button3 => 2,
                var button when button == MessageBoxDefaultButton.Button4 => 3,
                _ => 0,
            });
            for (int i = 0; i < results.Length; i++)
            {
                var button = new Button
                {
                    Text = captions[i],
                    DialogResult = results[i],
                    TabIndex = i,
                    Location = new Point(metrics.ToPixelsX(left + i * (buttonWidth + ButtonGap)), metrics.ToPixelsY(lines.Count + 2)),
                    Size = new Size(metrics.ToPixelsX(buttonWidth), metrics.ToPixelsY(1)),
                };
                Controls.Add(button);
                // The default button is pressed by Enter and starts with the focus.
                if (i == defaultIndex)
                {
                    AcceptButton = button;
                    ActiveControl = button;
                }
                // Escape presses the Cancel button, or the only button when there is just one.
                if (results[i] == DialogResult.Cancel || results.Length == 1) CancelButton = button;
            }
            ResumeLayout(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Escape/[X] map to Cancel, but single-button dialogs behave as OK.
            if (DialogResult == DialogResult.Cancel && !_hasCancel)
            {
                // With several buttons and no Cancel (YesNo, AbortRetryIgnore), closing is
                // refused, so one of the buttons must be chosen.
                if (_onlyResult != DialogResult.None)
                    DialogResult = _onlyResult;
                else
                    e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// OK, and any value not listed, gives a single OK button.
        /// </summary>
        private static DialogResult[] GetResults(MessageBoxButtons buttons) => buttons switch
        {
            MessageBoxButtons.OKCancel => [DialogResult.OK, DialogResult.Cancel],
            MessageBoxButtons.AbortRetryIgnore => [DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore],
            MessageBoxButtons.YesNoCancel => [DialogResult.Yes, DialogResult.No, DialogResult.Cancel],
            MessageBoxButtons.YesNo => [DialogResult.Yes, DialogResult.No],
            MessageBoxButtons.RetryCancel => [DialogResult.Retry, DialogResult.Cancel],
            var other when other == MessageBoxButtons.CancelTryContinue => [DialogResult.Cancel, DialogResult.TryAgain, DialogResult.Continue],
            _ => [DialogResult.OK],
        };

        private static string GetCaption(DialogResult result)
        {
            // German captions are used when the UI culture's language is German; '&' marks the
            // mnemonic letter.
            bool de = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
            return result switch
            {
                DialogResult.OK => "OK",
                DialogResult.Cancel => de ? "Abbrechen" : "Cancel",
                DialogResult.Yes => de ? "&Ja" : "&Yes",
                DialogResult.No => de ? "&Nein" : "&No",
                DialogResult.Abort => de ? "&Abbrechen" : "&Abort",
                DialogResult.Retry => de ? "&Wiederholen" : "&Retry",
                DialogResult.Ignore => de ? "&Ignorieren" : "&Ignore",
                var tryAgain when tryAgain == DialogResult.TryAgain => de ? "&Wiederholen" : "&Try Again",
                var next when next == DialogResult.Continue => de ? "W&eiter" : "&Continue",
                _ => result.ToString(),
            };
        }

        /// <summary>
        /// Splits at line breaks, then breaks each paragraph that is longer than width at its last
        /// space at or before index width.
        /// </summary>
        private static List<string> Wrap(string text, int width)
        {
            var lines = new List<string>();
            foreach (string paragraph in text.ReplaceLineEndings("\n").Split('\n'))
            {
                string remaining = paragraph;
                while (remaining.Length > width)
                {
                    int split = remaining.LastIndexOf(' ', width);
                    // With no usable space the line is cut hard at width; a space at index 0
                    // counts as none, which keeps the loop moving.
                    if (split <= 0) split = width;
                    // Spaces at the break are trimmed on both sides: with width 60 and a space at
                    // index 55, the line holds 55 characters and the rest resumes after the space.
                    lines.Add(remaining[..split].TrimEnd());
                    remaining = remaining[split..].TrimStart();
                }
                // The remainder, or an empty paragraph, is added as it is, so empty text gives one
                // empty line.
                lines.Add(remaining);
            }
            return lines;
        }
    }
}
