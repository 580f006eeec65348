/*
 * Downloads one external tool while a modal dialog shows its progress. Install stores the tool and
 * the caller's token on a new dialog and shows it modally. The Shown handler runs the download
 * with a token linked to the caller's token and to the Cancel button, and stores either the
 * installation or the exception. In every case the Shown handler then marks the dialog finished
 * and closes it. After ShowDialog returns, Install rethrows a stored failure or, when there is no
 * result, throws OperationCanceledException.
 */
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;
using System.Runtime.ExceptionServices;

namespace RENDAREN.SDK;

#pragma warning disable CS0618
public sealed class RendarenSysinternalsInstallDialog : RendarenDialog
{
    readonly Label state;
    readonly RendarenProgressBar progress;
    readonly RendarenButton cancel;
    ExternalTool? requested;
    CancellationToken externalToken;
    CancellationTokenSource? operation;
    ExternalToolInstallation? installed;
    Exception? failure;
    bool finished;

    public RendarenSysinternalsInstallDialog()
    {
        state = new Label { AutoSize = true, Dock = DockStyle.Fill };
        progress = new RendarenProgressBar { Dock = DockStyle.Fill, Height = 22, Style = ProgressBarStyle.Marquee };
        cancel = new RendarenButton { Text = ToolText.Cancel, AutoSize = true, MinimumSize = new Size(110, 34) };
        Text = ToolText.SuiteTitle;
        Name = "sysinternalsSuiteInstallation";
        ClientSize = new Size(620, 280);
        MinimumSize = new Size(540, 280);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var title = new Label { Text = ToolText.SuiteTitle, AutoSize = true, Font = new Font(Font.FontFamily, 16, FontStyle.Bold) };
        // The label owns the bold font it was given, so the font is disposed together with the
        // label.
        title.Disposed += (_, _) => title.Font.Dispose();
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(new Label { Text = ToolText.SuiteProgressDescription, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 12) }, 0, 1);
        state.Text = ToolText.Downloading;
        layout.Controls.Add(state, 0, 2);
        layout.Controls.Add(progress, 0, 3);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);
        CancelButton = cancel;
        // Cancel only asks the download to stop; the dialog closes itself when the Shown handler's
        // finally runs.
        cancel.Click += (_, _) =>
        {
            cancel.Enabled = false;
            operation?.Cancel();
        };
        FormClosing += (_, e) =>
        {
            // While a download runs, closing the window becomes a cancel request instead. Once
            // finished is set, the final Close goes through.
            if (finished || operation is null)
                return;
            e.Cancel = true;
            cancel.Enabled = false;
            operation.Cancel();
        };
        Shown += async (_, _) =>
        {
            if (requested is null)
                return;
            // The download stops if either the caller's token or the dialog's own cancel fires.
            using var capture = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            operation = capture;
            try
            {
                var progressReporter = new Progress<ExternalToolInstallProgress>(value =>
                {
                    // Progress updates can arrive after the download has ended or the dialog has
                    // been disposed, so those late updates are ignored.
                    if (IsDisposed || finished)
                        return;
                    // Byte counts show in MB; for example Completed 5242880 and Total 10485760
                    // read as "5.0 MB / 10.0 MB".
                    state.Text = value.Stage == "download"
                        ? $"{ToolText.Downloading} {value.Completed / 1048576d:N1} MB" + (value.Total is { } total ? $" / {total / 1048576d:N1} MB" : "")
                        : $"{ToolText.Verifying} {value.Completed} / {value.Total}";
                    // A missing or zero total leaves the bar in marquee mode, since a percentage
                    // cannot be computed.
                    progress.Style = value.Total is > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                    // For example, 3 of 12 gives 25; the result is clamped to the range 0 to 100.
                    if (value.Total is > 0)
                        progress.Value = (int)Math.Clamp(value.Completed * 100d / value.Total.Value, 0, 100);
                });
                installed = await ExternalToolInstaller.DownloadAsync(requested, true, capture.Token, progressReporter);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Kept so Install can rethrow it on the caller's thread after the dialog closes.
                failure = exception;
            }
            finally
            {
                // Clearing operation and setting finished first lets the FormClosing handler allow
                // this Close.
                operation = null;
                finished = true;
                Close();
            }
        };
    }

    public static ExternalToolInstallation Install(Control owner,
        ExternalTool tool,
        CancellationToken cancellationToken = default)
    {
        using var dialog = new RendarenSysinternalsInstallDialog();
        dialog.requested = tool;
        dialog.externalToken = cancellationToken;
        // The dialog is owned by the form that contains owner, or by owner itself if it is in no
        // form.
        dialog.ShowDialog(owner.FindForm() ?? owner);
        // ExceptionDispatchInfo rethrows the stored exception with its original stack trace.
        if (dialog.failure is not null)
            ExceptionDispatchInfo.Capture(dialog.failure).Throw();
        // No installation and no failure means the download was cancelled.
        return dialog.installed ?? throw new OperationCanceledException(cancellationToken);
    }
}
#pragma warning restore CS0618
