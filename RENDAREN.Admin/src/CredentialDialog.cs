using System.Net;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Admin;

/// <summary>
/// A small modal credential prompt that returns a NetworkCredential, or null when the admin cancels.
/// </summary>
internal sealed class CredentialDialog : RendarenDialog
{
    // The label and placeholder for each credential input the dialog can be asked for.
    public static (string Label, string Hint) Describe(string input) => input switch
    {
        "Credential" => (Strings.Credential_Account, Strings.Credential_DomainUserHint),
        "ClientCredential" => (Strings.Credential_ClientAccount, Strings.Credential_ClientHint),
        _ => (string.Format(Strings.Credential_Other, input), Strings.Credential_OtherHint),
    };

    private readonly TextBox user, password;

    private CredentialDialog(string title, Color background, Color foreground,
        string? prompt = null, string? placeholder = null)
    {
        user = new TextBox { Width = 300, PlaceholderText = Strings.Credential_DomainUserHint };
        password = new TextBox { Width = 300, UseSystemPasswordChar = true };
        if (placeholder is not null) user.PlaceholderText = placeholder;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 10f);
        BackColor = background;
        ForeColor = foreground;
        Padding = new Padding(12);

        RendarenButton run = new() { Text = Strings.Credential_Run, DialogResult = DialogResult.OK, AutoSize = true, FlatStyle = FlatStyle.Flat };
        RendarenButton cancel = new() { Text = Strings.Credential_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true, FlatStyle = FlatStyle.Flat };
        FlowLayoutPanel buttons = new()
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
        };
        buttons.Controls.AddRange([cancel, run]);

        TableLayoutPanel layout = new() { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.AddRange([
            new Label { Text = prompt ?? Strings.Credential_Account, AutoSize = true },
            user,
            new Label { Text = Strings.Credential_Password, AutoSize = true },
            password, buttons]);
        Controls.Add(layout);
        AcceptButton = run;
        CancelButton = cancel;
        foreach (TextBox box in new[] { user, password })
        {
            box.BackColor = background;
            box.ForeColor = foreground;
        }
    }

    /// <summary>Asks for one account; null when the admin cancels.
    /// <paramref name="input"/> names which account is asked for — see <see cref="Describe"/> —
    /// and sets the prompt's label and placeholder.</summary>
    public static NetworkCredential? Ask(IWin32Window owner, string title,
        Color background, Color foreground, string input = "Credential")
    {
        (string label, string hint) = Describe(input);
        // Repeat until a user name is given: a blank user name is not accepted as a credential.
        using CredentialDialog dialog = new(title, background, foreground, prompt: label, placeholder: hint);
        while (dialog.ShowDialog(owner) == DialogResult.OK)
        {
            if (dialog.user.Text.Trim().Length > 0)
                return new NetworkCredential(dialog.user.Text.Trim(), dialog.password.Text);
            dialog.user.Focus();
        }
        return null;
    }
}
