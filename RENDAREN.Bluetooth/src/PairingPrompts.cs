using RENDAREN.UI.WinForms;

namespace RENDAREN.Bluetooth;

/// <summary>The questions a pairing asks the person in front of the screen, owned by the view.</summary>
public sealed class PairingPrompts(IWin32Window? owner)
{
    public void ShowPin(string name, string pin) =>
        RendarenMessageBox.Show(owner, string.Format(Strings.Pairing_ShowPin, name, pin), Strings.Pairing_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public Task<bool> ConfirmPin(string name, string pin) => Task.FromResult(
        RendarenMessageBox.Show(owner, string.Format(Strings.Pairing_ConfirmPin, name, pin), Strings.Pairing_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);

    public Task<string?> RequestPin(string name)
    {
        using var form = new Form { Text = Strings.Pairing_Title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 110), MinimizeBox = false, MaximizeBox = false };
        var label = new Label { Text = string.Format(Strings.Pairing_RequestPin, name), Location = new Point(10, 10), Size = new Size(300, 36) };
        var pin = new TextBox { Location = new Point(10, 48), Width = 300 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(150, 78) };
        var cancel = new Button { Text = Strings.Pairing_Cancel, DialogResult = DialogResult.Cancel, Location = new Point(235, 78) };
        form.Controls.AddRange(new Control[] { label, pin, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return Task.FromResult<string?>(form.ShowDialog(owner) == DialogResult.OK ? pin.Text.Trim() : null);
    }
}
