/*
 * A modal dialog that shows a customer's activation password and, for the role picked in the
 * drop-down, that role's secret as base-32 text and as a QR picture of its enrollment URI. The
 * constructor lays controls out one per row in a single-column table and wires the role list to
 * ShowRole, which rebuilds the text and picture on each change. Each new bitmap replaces and
 * disposes the last one, and the final one is disposed with the dialog.
 */
using RENDAREN.Management;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>A customer's role secrets as the authenticator app needs them: the
/// same code scanned as a picture or typed as text, for each role.</summary>
internal sealed class ManagementKeysDialog : RendarenDialog
{
    private readonly IssuerCustomer customer;
    private readonly string organisation;
    private readonly RendarenComboBox role = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly PictureBox code = new() { Size = new(260, 260), SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.White, Anchor = AnchorStyles.None };
    private readonly TextBox text = new() { ReadOnly = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 10) };
    private readonly TextBox password = new() { ReadOnly = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 10) };

    public ManagementKeysDialog() : this(new(), "") { }

    public ManagementKeysDialog(IssuerCustomer customer, string organisation)
    {
        this.customer = customer;
        this.organisation = organisation;
        Text = string.Format(Strings.ManagementConsole_KeysTitle, customer.Name);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new(480, 520);
        AutoScaleDimensions = new(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new(18), ColumnCount = 1,
        };
        body.ColumnStyles.Add(new(SizeType.Percent, 100));
        Add(Line(Strings.ManagementConsole_KeysHint));
        // The order of these two items matters: ShowRole treats index 0 as Issuer and any other
        // index as Administrator.
        role.Items.Add(new LabeledId("Issuer", string.Format(Strings.ManagementConsole_RoleIssuer, organisation)));
        role.Items.Add(new LabeledId("Administrator", string.Format(Strings.ManagementConsole_RoleAdministrator, customer.Name)));
        Add(role);
        // Only the picture row is percent-sized, so it takes all the height the auto-sized rows
        // leave over.
        Add(code, SizeType.Percent);
        Add(Line(Strings.ManagementConsole_KeyText));
        Add(text);
        Add(Line(Strings.ManagementConsole_ActivationPassword));
        Add(password);
        RendarenButton close = new()
        {
            Text = Strings.Window_Close, AutoSize = true,
            DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right,
            Margin = new(0, 12, 0, 0),
        };
        Add(close);
        Controls.Add(body);
        CancelButton = close;

        password.Text = customer.ActivationPassword;
        // The handler is attached before the index is set below, so selecting the first role fires
        // it and fills the text and picture at once.
        role.SelectedIndexChanged += (_, _) => ShowRole();
        Disposed += (_, _) => { code.Image?.Dispose(); };
        // When the customer's Id is empty, no role is selected, and the key text and picture stay
        // blank.
        if (customer.Id.Length > 0) role.SelectedIndex = 0;

        void Add(Control control, SizeType size = SizeType.AutoSize)
        {
            body.RowStyles.Add(new(size, 100));
            // The post-increment places each control in the next free row (0, 1, 2, ...), in the
            // order Add is called.
            body.Controls.Add(control, 0, body.RowCount++);
        }

        static Label Line(string value) => new()
        {
            Text = value, AutoSize = true, Dock = DockStyle.Fill,
            Margin = new(0, 6, 0, 4),
        };
    }

    /// <summary>Shows the QR picture and the base-32 key text for the selected role.</summary>
    private void ShowRole()
    {
        ManagementRole use = role.SelectedIndex == 0 ? ManagementRole.Issuer : ManagementRole.Administrator;
        byte[] secret = customer.Secret(use);
        text.Text = Totp.Base32(secret);
        // The previous bitmap is disposed before being replaced, so switching roles does not pile
        // up unreleased images.
        code.Image?.Dispose();
        code.Image = QrPicture(Totp.EnrollmentUri(
            secret, "RENDAREN " + organisation, customer.Name), 256);
    }

    /// <summary>A QR code as a bitmap, drawn from the library's module matrix.</summary>
    internal static Bitmap QrPicture(string text, int size)
    {
        using QRCoder.QRCodeGenerator generator = new();
        using QRCoder.QRCodeData data = generator.CreateQrCode(
            text, QRCoder.QRCodeGenerator.ECCLevel.M);
        int modules = data.ModuleMatrix.Count;
        // Each module is drawn as a square of whole pixels. For example, 33 modules at size 256
        // give 256 / 33 = 7 pixels, which makes a 231-pixel bitmap. If there are more modules than
        // pixels, the dot stays at 1 and the bitmap ends up larger than the requested size.
        int dot = Math.Max(1, size / modules);
        Bitmap picture = new(modules * dot, modules * dot);
        using Graphics graphics = Graphics.FromImage(picture);
        // With smoothing off, module edges stay hard, which keeps the code easy for a camera to
        // read.
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        // The white fill supplies the light modules; only the dark ones are painted below.
        graphics.Clear(Color.White);
        for (int row = 0; row < modules; row++)
            for (int column = 0; column < modules; column++)
                if (data.ModuleMatrix[row][column])
                    graphics.FillRectangle(Brushes.Black, column * dot, row * dot, dot, dot);
        // The caller owns the returned bitmap and must dispose it.
        return picture;
    }
}
