/*
 * Shows a fixed-size About dialog for one snap-in. The constructor builds the designer-laid
 * controls, then fills the labels from the snap-in name and its about info, and puts shared
 * fallback strings in place of blank fields. The OK button serves as both the accept and cancel
 * button, so Enter and Esc both close the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Forms;

/// <summary>The small "About the snap-in" dialog.</summary>
internal sealed class SnapInAboutDialog : RendarenDialog
{
    public SnapInAboutDialog(string snapInName, SnapInAboutInfo info)
    {
        InitializeComponent();
        // The theme is applied when the form loads, after the values set below are in place.
        Load += (_, _) => Theming.AppTheme.Apply(this);

        Text = string.Format(Strings.SnapInAboutDialog_About, snapInName);
        _nameLabel.Text = snapInName;
        _descriptionLabel.Text = string.IsNullOrWhiteSpace(info.Description)
            ? Strings.SnapInAboutDialog_NoDescriptionAvailable
            : info.Description;
        // A blank or whitespace provider or version shows the shared Unknown text inside the
        // format string, not an empty value.
        _providerLabel.Text = string.Format(Strings.SnapInAboutDialog_Provider,
            string.IsNullOrWhiteSpace(info.Provider) ? Strings.Common_Unknown : info.Provider);
        _versionLabel.Text = string.Format(Strings.SnapInAboutDialog_Version,
            string.IsNullOrWhiteSpace(info.Version) ? Strings.Common_Unknown : info.Version);
        // With no image, the icon box stays empty.
        if (info.Image != null)
            _iconBox.Image = info.Image;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private IContainer? components;
    private PictureBox? _iconBox;
    private Label? _nameLabel;
    private Label? _descriptionLabel;
    private Label? _providerLabel;
    private Label? _versionLabel;
    private RendarenButton? _okButton;

    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(SnapInAboutDialog));
        _iconBox = new PictureBox();
        _nameLabel = new Label();
        _descriptionLabel = new Label();
        _providerLabel = new Label();
        _versionLabel = new Label();
        _okButton = new RendarenButton();
        ((ISupportInitialize)_iconBox).BeginInit();
        SuspendLayout();
        // _iconBox
        _iconBox.Location = new Point(16, 16);
        _iconBox.Name = "_iconBox";
        _iconBox.Size = new Size(32, 32);
        _iconBox.SizeMode = PictureBoxSizeMode.Zoom;
        _iconBox.TabIndex = 0;
        _iconBox.TabStop = false;
        // _nameLabel
        _nameLabel.AutoSize = true;
        _nameLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point);
        _nameLabel.Location = new Point(60, 16);
        _nameLabel.Name = "_nameLabel";
        _nameLabel.Size = new Size(60, 20);
        _nameLabel.TabIndex = 1;
        resources.ApplyResources(_nameLabel, "_nameLabel");
        // _descriptionLabel
        _descriptionLabel.Location = new Point(16, 60);
        _descriptionLabel.Name = "_descriptionLabel";
        _descriptionLabel.Size = new Size(408, 100);
        _descriptionLabel.TabIndex = 2;
        resources.ApplyResources(_descriptionLabel, "_descriptionLabel");
        // _providerLabel
        _providerLabel.AutoSize = true;
        _providerLabel.Location = new Point(16, 168);
        _providerLabel.Name = "_providerLabel";
        _providerLabel.Size = new Size(59, 15);
        _providerLabel.TabIndex = 3;
        resources.ApplyResources(_providerLabel, "_providerLabel");
        // _versionLabel
        _versionLabel.AutoSize = true;
        _versionLabel.Location = new Point(16, 188);
        _versionLabel.Name = "_versionLabel";
        _versionLabel.Size = new Size(53, 15);
        _versionLabel.TabIndex = 4;
        resources.ApplyResources(_versionLabel, "_versionLabel");
        // _okButton
        _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _okButton.DialogResult = DialogResult.Cancel;
        _okButton.Location = new Point(349, 220);
        _okButton.Name = "_okButton";
        _okButton.Size = new Size(90, 28);
        _okButton.TabIndex = 5;
        resources.ApplyResources(_okButton, "_okButton");
        // SnapInAboutDialog
        AcceptButton = _okButton;
        CancelButton = _okButton;
        ClientSize = new Size(456, 264);
        Controls.Add(_okButton);
        Controls.Add(_versionLabel);
        Controls.Add(_providerLabel);
        Controls.Add(_descriptionLabel);
        Controls.Add(_nameLabel);
        Controls.Add(_iconBox);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SnapInAboutDialog";
        StartPosition = FormStartPosition.CenterParent;
        resources.ApplyResources(this, "$this");
        ((ISupportInitialize)_iconBox).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
