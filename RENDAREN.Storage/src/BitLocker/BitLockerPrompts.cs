using System.Windows.Forms;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Storage.BitLocker
{
    // Everything that needs a dialogue or the clipboard. The methods are virtual, so the view can be driven without real dialogues.
    public class BitLockerPrompts
    {
        public virtual bool Confirm(IWin32Window? owner, string text, string title)
            => RendarenMessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        public virtual void ShowError(IWin32Window? owner, string text, string title)
            => RendarenMessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

        // A self-validating dialogue. null when cancelled.
        public virtual string? AskPassphrase(IWin32Window? owner, string volume)
            => PassphraseDialog.Ask(owner, volume);

        // Null on cancel.
        public virtual string? AskExportPath(IWin32Window? owner, string volume)
        {
            using var dlg = new SaveFileDialog { Filter = BitLockerTexts.ExportFilter, FileName = BitLockerTexts.ExportName(volume), OverwritePrompt = true };
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
        }

        public virtual void SetClipboard(string text) => Clipboard.SetText(text);

        // Null when the clipboard holds no text.
        public virtual string? GetClipboard() => Clipboard.ContainsText() ? Clipboard.GetText() : null;

        public virtual void ClearClipboard() => Clipboard.Clear();
    }

    // Validates before closing: a passphrase that is too short or not repeated correctly would otherwise only fail once the
    // backend is already at work.
    internal sealed class PassphraseDialog : RendarenDialog
    {
        private readonly TextBox first, second;
        private readonly Label error;

        private PassphraseDialog(string volume)
        {
            Text = BitLockerTexts.Tab;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            first = new TextBox { UseSystemPasswordChar = true, Width = 300 };
            second = new TextBox { UseSystemPasswordChar = true, Width = 300 };
            error = new Label { AutoSize = true };

            var ok = new RendarenButton { Text = BitLockerTexts.Ok, AutoSize = true };
            var cancel = new RendarenButton { Text = BitLockerTexts.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            layout.Controls.AddRange(new Control[]
            {
                new Label { Text = BitLockerTexts.PassphrasePrompt(volume), AutoSize = true },
                first,
                new Label { Text = BitLockerTexts.PassphraseRepeat, AutoSize = true },
                second,
                error,
                buttons,
            });
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;

            ok.Click += (_, _) =>
            {
                if (first.Text.Length < 8 || first.Text != second.Text)
                {
                    error.ForeColor = Palette.Danger;
                    error.Text = BitLockerTexts.PassphraseMismatch;
                    return;
                }
                DialogResult = DialogResult.OK; // the dialogue now closes itself
            };
        }

        public static string? Ask(IWin32Window? owner, string volume)
        {
            using var dlg = new PassphraseDialog(volume);
            var password = dlg.ShowDialog(owner) == DialogResult.OK ? dlg.first.Text : null;
            // As soon as the password has been passed on there is no reason left to keep it in the text boxes.
            dlg.first.Clear();
            dlg.second.Clear();
            return password;
        }
    }
}
