/*
 * Lists a volume's recovery-password protectors and lets the user reveal, copy, export, add or
 * rotate one. A fetched secret is cached in shown and may be displayed in the password box; Forget
 * wipes and re-masks both, and runs on selection change, close, dispose, failures, and after a
 * copy or export made while masked. Every backend action goes through Run, which turns the listed
 * exception types into an error prompt, and Change re-reads the volume afterwards and selects the
 * new protector. Copies go through ClipboardGuard, which later clears the clipboard if it still
 * holds the copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Storage.BitLocker;

/// <summary>Shows, copies, exports, rotates, and adds recovery passwords.</summary>
public sealed class RecoveryDialog : RendarenDialog
{
    private readonly IBitLockerBackend backend;
    private readonly BitLockerPrompts prompts;
    private readonly string deviceId;
    private readonly string volume;
    private readonly ListBox ids;
    private readonly TextBox password;
    private readonly RendarenButton reveal;
    private readonly RendarenButton copy;
    private readonly RendarenButton export;
    private readonly RendarenButton add;
    private readonly RendarenButton rotate;
    private readonly System.Windows.Forms.Label status;
    /// <summary>
    /// Secret for the selected protector, null until first read; Forget disposes it.
    /// </summary>
    private RecoverySecret? shown;

    public RecoveryDialog(IBitLockerBackend backend, BitLockerPrompts prompts,
        BitLockerVolume target)
    {
        this.backend = backend;
        this.prompts = prompts;
        deviceId = target.DeviceId;
        // Without a drive letter the device id serves as the label for the title, the export
        // prompt and the export text.
        volume = target.DriveLetter ?? target.DeviceId;

        Text = BitLockerTexts.RecoveryTitle(volume);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        ids = new ListBox { Width = 420, Height = 90, IntegralHeight = false };
        password = new TextBox
        {
            Width = 420,
            ReadOnly = true,
            UseSystemPasswordChar = true,
            Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10f)
        };
        reveal = new() { Text = BitLockerTexts.Reveal, AutoSize = true };
        copy = new() { Text = BitLockerTexts.Copy, AutoSize = true };
        export = new() { Text = BitLockerTexts.ExportFile, AutoSize = true };
        add = new() { Text = BitLockerTexts.AddRecovery, AutoSize = true };
        rotate = new() { Text = BitLockerTexts.Rotate, AutoSize = true };
        status = new System.Windows.Forms.Label { AutoSize = true, MaximumSize = new(440, 0) };

        // As the CancelButton with DialogResult.Cancel, this button also closes the dialog on
        // Escape.
        var close = new RendarenButton { Text = BitLockerTexts.Close, AutoSize = true,
            DialogResult = DialogResult.Cancel };
        var secret = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
        secret.Controls.AddRange(new System.Windows.Forms.Control[] { reveal, copy, export });
        var manage = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
        manage.Controls.AddRange(new System.Windows.Forms.Control[] { add, rotate, close });

        var body = new System.Windows.Forms.FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            AutoSize = true,
            Padding = new(12)
        };
        body.Controls.AddRange(new System.Windows.Forms.Control[]
        {
            new System.Windows.Forms.Label
                { Text = BitLockerTexts.RecoveryHint, AutoSize = true, MaximumSize = new(440, 0) },
            new System.Windows.Forms.Label { Text = BitLockerTexts.ProtectorId, AutoSize = true },
            ids,
            password,
            secret,
            manage,
            status,
        });
        Controls.Add(body);
        CancelButton = close;

        // Changing the selection drops the cached secret, so the next read fetches the newly
        // selected protector.
        ids.SelectedIndexChanged += (_, _) => { Forget(); UpdateButtons(); };
        reveal.Click += (_, _) => ToggleReveal();
        copy.Click += (_, _) => CopyPassword();
        export.Click += (_, _) => ExportPassword();
        // AddRecoveryPassword returns the new protector id, which Change selects once the list is
        // rebuilt.
        add.Click += (_, _) => Change(() => this.backend.AddRecoveryPassword(this.deviceId));
        rotate.Click += (_, _) => RotatePassword();
        FormClosed += (_, _) => Forget();

        // Filled after the handlers are attached, so selecting index 0 already runs Forget and
        // UpdateButtons.
        Fill(target);
    }

    /// <summary>Currently displayed recovery password, empty while masked.</summary>
    internal string DisplayedPassword => password.Text;

    /// <summary>True while the recovery password is masked.</summary>
    internal bool PasswordMasked => password.UseSystemPasswordChar;

    /// <summary>All recovery protector identifiers, in order.</summary>
    internal IReadOnlyList<string> ProtectorIds =>
        ids.Items.Cast<string>().ToList();

    /// <summary>
    /// Setting SelectedIndex raises SelectedIndexChanged, so this also forgets any shown secret.
    /// </summary>
    internal void SelectProtector(int index) => ids.SelectedIndex = index;

    /// <summary>
    /// PerformClick runs the same handler as a user click, confirmation prompt included.
    /// </summary>
    internal void ClickReveal() => reveal.PerformClick();

    internal void ClickCopy() => copy.PerformClick();

    internal void ClickExport() => export.PerformClick();

    internal void ClickRotate() => rotate.PerformClick();

    internal void ClickAdd() => add.PerformClick();

    private void Fill(BitLockerVolume target)
    {
        ids.Items.Clear();
        // Only RecoveryPassword protectors are listed; other protector types are skipped.
        foreach (var protector in target.Protectors
            .Where(p => p.Type == KeyProtectorType.RecoveryPassword))
        {
            ids.Items.Add(protector.Id);
        }
        if (ids.Items.Count > 0)
        {
            status.Text = string.Empty;
            ids.SelectedIndex = 0;
        }
        else
        {
            // With no entries nothing is selected, so UpdateButtons disables everything but add
            // and close.
            status.Text = BitLockerTexts.NoRecoveryPassword;
        }
        UpdateButtons();
    }

    private string? SelectedId => ids.SelectedItem as string;

    private void UpdateButtons()
    {
        var any = SelectedId is not null;
        copy.Enabled = export.Enabled = rotate.Enabled = any;
        reveal.Enabled = any;
        // The label reads Hide only while a fetched secret is visible unmasked.
        reveal.Text = shown is not null && !password.UseSystemPasswordChar
            ? BitLockerTexts.Hide
            : BitLockerTexts.Reveal;
    }

    /// <summary>Reads the selected secret, reusing an already fetched one.</summary>
    private RecoverySecret Secret() => shown ??=
        backend.ReadRecoveryPassword(deviceId, SelectedId!);

    private void ToggleReveal()
    {
        if (SelectedId is null)
        {
            return;
        }
        // A second press while revealed hides and forgets the secret instead of asking again.
        if (shown is not null && !password.UseSystemPasswordChar)
        {
            Forget();
            UpdateButtons();
            return;
        }
        if (!prompts.Confirm(this, BitLockerTexts.ConfirmReveal, Text))
        {
            return;
        }
        // If the read fails, Run calls Forget, so the box stays masked and empty.
        Run(() =>
        {
            password.Text = Secret().Password.ToString();
            password.UseSystemPasswordChar = false;
        });
        UpdateButtons();
    }

    private void CopyPassword()
    {
        if (SelectedId is null || !prompts.Confirm(this, BitLockerTexts.ConfirmCopy, Text))
        {
            return;
        }
        Run(() =>
        {
            var secret = Secret().Password.ToString();
            ClipboardGuard.Copy(prompts, secret);
            // Copying while masked does not keep the secret cached; a revealed one stays on
            // screen.
            if (password.UseSystemPasswordChar)
            {
                Forget();
            }
            status.Text = BitLockerTexts.Copied;
        });
    }

    private void ExportPassword()
    {
        if (SelectedId is null || !prompts.Confirm(this, BitLockerTexts.ConfirmExport, Text))
        {
            return;
        }
        var path = prompts.AskExportPath(this, volume);
        // A null path means the user cancelled the file prompt.
        if (path is null)
        {
            return;
        }
        Run(() =>
        {
            var id = SelectedId;
            // Overwrites any existing file (append is false) and writes UTF-8 without a byte-order
            // mark.
            using (var file = new System.IO.StreamWriter(path, false,
                new System.Text.UTF8Encoding(false)))
            {
                file.Write(BitLockerTexts.ExportContent(volume, id!));
                file.Write(Secret().Password);
                file.WriteLine();
            }
            if (password.UseSystemPasswordChar)
            {
                Forget();
            }
            status.Text = BitLockerTexts.Exported;
        });
    }

    private void RotatePassword()
    {
        // Captured before Change, which rebuilds the list and moves the selection.
        var old = SelectedId;
        if (old is null || !prompts.Confirm(this, BitLockerTexts.ConfirmRotate, Text))
        {
            return;
        }
        Change(() =>
        {
            // If adding fails, nothing is removed; if removal fails, the new protector remains but
            // the list is not refreshed because Run catches the error first.
            var fresh = backend.AddRecoveryPassword(deviceId);
            // Retire the old key only after the new one exists.
            backend.RemoveProtector(deviceId, old);
            return fresh;
        });
    }

    /// <summary>
    /// Fill first selects index 0, then selecting the returned id moves to the new protector; a
    /// missing volume throws InvalidOperationException, which Run reports.
    /// </summary>
    private void Change(Func<string> action) => Run(() =>
    {
        var fresh = action();
        Forget();
        var current = backend.Read().FirstOrDefault(v => v.DeviceId == deviceId)
            ?? throw new InvalidOperationException(BitLockerTexts.VolumeGone);
        Fill(current);
        ids.SelectedItem = fresh;
    });

    /// <summary>
    /// Exception types not listed in the filter are not caught and propagate to the caller.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is BitLockerException
            or InvalidOperationException or System.IO.IOException
            or UnauthorizedAccessException or System.Management.ManagementException)
        {
            // Wipes any partly shown secret before reporting the error.
            Forget();
            prompts.ShowError(this, exception.Message, BitLockerTexts.ChangeFailed);
        }
    }

    /// <summary>
    /// Clears the text before re-masking and disposing, so no plain password stays in the box.
    /// </summary>
    private void Forget()
    {
        password.Clear();
        password.UseSystemPasswordChar = true;
        shown?.Dispose();
        shown = null;
    }

    protected override void Dispose(bool disposing)
    {
        // Only on explicit disposal, while the controls and cached secret can still be touched.
        if (disposing)
        {
            Forget();
        }
        base.Dispose(disposing);
    }
}
