namespace RENDAREN.MMC.Forms
{
    partial class ActionPane
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel _entriesPanel;
        private System.Windows.Forms.Label _titleLabel;

        /// <summary>
        /// Bereinigt alle verwendeten Ressourcen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ActionPane));
            _entriesPanel = new System.Windows.Forms.Panel();
            _titleLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _entriesPanel
            // 
            _entriesPanel.AutoScroll = true;
            _entriesPanel.BackColor = RENDAREN.MMC.Theming.AppTheme.Window;
            _entriesPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            _entriesPanel.Location = new System.Drawing.Point(0, 26);
            _entriesPanel.Name = "_entriesPanel";
            _entriesPanel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
            _entriesPanel.Size = new System.Drawing.Size(240, 374);
            _entriesPanel.TabIndex = 1;
            // 
            // _titleLabel
            // 
            _titleLabel.Dock = System.Windows.Forms.DockStyle.Top;
            _titleLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _titleLabel.Location = new System.Drawing.Point(0, 0);
            _titleLabel.Name = "_titleLabel";
            _titleLabel.Padding = new System.Windows.Forms.Padding(6, 0, 0, 0);
            _titleLabel.BackColor = RENDAREN.MMC.Theming.AppTheme.Control;
            _titleLabel.Size = new System.Drawing.Size(240, 26);
            _titleLabel.TabIndex = 0;
            resources.ApplyResources(_titleLabel, "_titleLabel");
            _titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ActionPane
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = RENDAREN.MMC.Theming.AppTheme.Window;
            this.Controls.Add(_entriesPanel);
            this.Controls.Add(_titleLabel);
            Name = "ActionPane";
            Size = new System.Drawing.Size(240, 400);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
