/*
 * Shows one package's properties in a dialog. Present fills the grid at once from the list entry
 * and hooks Shown, which starts LoadDetailsAsync, so Present has to run before the form is shown.
 * That method loads catalog details, the icon and the running processes at the same time under one
 * cancellation source kept in loading, and each part adds rows through Add. Dispose cancels that
 * source, and every load checks IsDisposed and the token before it writes to controls.
 * Double-clicking an http or https value opens it with the shell.
 */
using System.Drawing;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;

public class PackagePropertiesForm : RendarenDialog
{
    /// <summary>
    /// Source of the load in progress. LoadDetailsAsync sets it and clears it only if it is still
    /// its own, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Optional loader from the caller. When it is set, LoadIconAsync uses it instead of the local
    /// and remote icon lookup.
    /// </summary>
    private Func<PackageInfo, Task<Image>>? imageLoader;
    private TableLayoutPanel layout, header;
    private PictureBox packageIcon;
    private Label title;
    private Label status;
    private DataGridView properties;
    private DataGridViewTextBoxColumn propertyName,
        propertyValue;
    private TabControl tabs;
    private TabPage descriptionPage,
        releasePage,
        installationPage,
        versionsPage;
    private TextBox description,
        releaseNotes,
        installationNotes;
    private ListBox versions;
    private RendarenButton close;

    public PackagePropertiesForm()
    {
        InitializeComponent();
        // In the designer the form shows only its layout, without copy support or the double-click
        // handler.
        if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
            return;
        GridCopy.Attach(properties);
        // Double-clicking a web address in the value column opens it in the browser.
        properties.CellDoubleClick += (_, e) =>
        {
            // The header row has index -1, and column 1 is the value column.
            if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
            // Only absolute http or https addresses get past this check, so local paths and other
            // schemes are never handed to the shell.
            if (!Uri.TryCreate(properties.Rows[e.RowIndex]
                    .Cells[1].Value?.ToString() ?? "", UriKind.Absolute, out var
                    uri) ||
                uri.Scheme != Uri.UriSchemeHttps &&
                uri.Scheme != Uri.UriSchemeHttp)
                return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                // A failure to launch the browser is shown in the status line instead of escaping
                // the event handler.
                status.Text = exception.Message;
            }
        };
    }


    // Facts already known from the package list are shown right away.
    internal void Present(PackageInfo package, Image? icon,
        Func<PackageInfo, Task<Image>>? loadImage = null)
    {
        imageLoader = loadImage;
        Text = package.Name + " – " + Strings.Properties_Title;
        title.Text = package.Name;
        // The form keeps its own copy because SetIcon and Dispose dispose packageIcon.Image, which
        // would otherwise destroy the caller's image.
        packageIcon.Image = icon is null ? null : new Bitmap(icon);
        Add(Strings.Fact_Name, package.Name);
        Add(Strings.Fact_PackageId, package.Id);
        Add(Strings.Fact_Source,
            package.Source.Length > 0 ? package.Source : Strings.Source_Local);
        Add(Strings.Fact_Publisher, package.Publisher);
        Add(Strings.Fact_Installed, package.Installed ? Strings.Yes : Strings.No);
        Add(Strings.Fact_InstalledVersion, package.InstalledVersion);
        Add(Strings.Fact_AvailableVersion, package.AvailableVersion);
        Add(Strings.Fact_UpdateAvailable,
            package.UpdateAvailable ? Strings.Yes : Strings.No);
        foreach (var (name, value) in InstalledFactsPresentation.Facts(package))
            Add(name, value);
        // Each call adds its own rows and its own Shown handler, so calling Present twice would
        // duplicate both.
        Shown += async (_, _) => await LoadDetailsAsync(package);
    }


    private async Task LoadDetailsAsync(PackageInfo package)
    {
        // This assigns the field and disposes the source when the method ends. The finally block
        // waits for the sibling tasks first, so their tokens outlive them.
        using var cts = loading = new();
        // Icon and local activity load alongside the catalog details;
        // failing to get one shouldn't abort the others.
        var iconTask = LoadIconAsync(package, cts.Token);
        var activityTask = LoadActivityAsync(package, cts.Token);
        try
        {
            status.Text = Strings.Properties_Loading;
            var details = await PackageAgent.GetDetailsAsync(package, cts.Token);
            // The form may have been closed while the catalog query was running.
            if (IsDisposed || cts.IsCancellationRequested) return;
            // Replaces the value of an existing available-version row only when the catalog has a
            // non-empty version.
            foreach (DataGridViewRow row in properties.Rows)
                if ((string)row.Cells[0].Value == Strings.Fact_AvailableVersion &&
                    details.AvailableVersion.Length > 0)
                    row.Cells[1].Value = details.AvailableVersion;
            // Add skips blanks, so that row exists only if the list entry had a version. Without
            // one it is added here from the catalog.
            if (package.AvailableVersion.Length == 0)
                Add(Strings.Fact_AvailableVersion,
                    details.AvailableVersion);
            Add(Strings.Fact_CatalogPublisher,
                details.Publisher);
            Add(Strings.Fact_Author,
                details.Author);
            Add(Strings.Fact_Locale,
                details.Locale);
            Add(Strings.Fact_Website,
                details.Homepage);
            Add(Strings.Fact_PublisherWebsite,
                details.PublisherUrl);
            Add("Support",
                details.SupportUrl);
            Add(Strings.Fact_Privacy,
                details.PrivacyUrl);
            Add(Strings.Fact_License,
                details.License);
            Add(Strings.Fact_LicenseUrl,
                details.LicenseUrl);
            Add("Copyright",
                details.Copyright);
            Add(Strings.Fact_ReleaseNotes, details.ReleaseNotesUrl);
            Add("Tags",
                string.Join(", ", details.Tags));
            description.Text = details.Description;
            releaseNotes.Text = details.ReleaseNotes;
            installationNotes.Text = details.InstallationNotes;
            // ListBox.Items.AddRange takes objects, hence the cast.
            versions.Items.AddRange(details.Versions.Cast<object>().ToArray());
            status.Text = Strings.Properties_Hint;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // The form can be disposed while the request fails.
            if (!IsDisposed)
                status.Text = Strings.Details_Failed + " " + exception.Message;
        }
        finally
        {
            // Both tasks catch their own failures, so waiting here normally does not throw.
            await Task.WhenAll(iconTask, activityTask);
            // A newer load may have replaced the field, and only this load's own source is
            // cleared.
            if (ReferenceEquals(loading, cts))
                loading = null;
        }
    }

    private async Task LoadActivityAsync(PackageInfo package,
        CancellationToken token)
    {
        if (!package.Installed)
            return;
        // Without a root folder for the install location, the process row reads unknown and no
        // scan runs.
        if (PackageFolderReview.Root(
                package.LocalFacts?.Location ?? package.InstallLocation) is null)
        {
            Add(Strings.Local_Processes,
                Strings.Local_Unknown);
            return;
        }

        try
        {
            // Reads on the thread pool so the UI stays responsive. The token is passed to both the
            // scan and Task.Run.
            var observed = await Task.Run(() => InstalledActivity.Read(
                package.LocalFacts?.Location ?? package.InstallLocation, token),
                token);
            if (IsDisposed || token.IsCancellationRequested) return;
            // "g" gives the short date and time in the current culture.
            Add(Strings.Local_Observed, observed.ObservedUtc.ToLocalTime().ToString("g"));
            // One line per process, for example "PID 4120: C:\Apps\tool.exe".
            Add(Strings.Local_Processes,
                observed.Processes.Count == 0
                    ? Strings.Local_NoProcess
                    : string.Join(Environment.NewLine,
                        observed.Processes.Select(p => $"PID {p.Id}: {p.Path}")));
            Add(Strings.Local_Activity, Strings.Local_ActivityExplanation);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    private async Task LoadIconAsync(PackageInfo package, CancellationToken token)
    {
        try
        {
            Image? image;
            // The caller's loader takes precedence. A null result changes nothing, because SetIcon
            // ignores null.
            if (imageLoader is not null)
            {
                image = await imageLoader(package).WaitAsync(token);
                SetIcon(image, token);
                return;
            }
            using var loader = new PackageIcons();
            // Packages that are not installed skip the local lookup and go straight to the
            // fallback, which leads on to the remote lookup.
            image = package.Installed
                ? await Task.Run(() => loader.Get(package), token)
                : loader.Fallback;
            // A reference comparison tells a real local icon from the loader's fallback.
            if (!ReferenceEquals(image, loader.Fallback))
            {
                SetIcon(image, token);
                return;
            }

            // If the remote image is null, the icon set by Present stays. The remote image is
            // disposed after SetIcon has copied it.
            using var remote = await RemotePackageIcons.LoadAsync(package, token);
            SetIcon(remote, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    private void SetIcon(Image? image, CancellationToken token)
    {
        if (image is null || IsDisposed || token.IsCancellationRequested)
            return;
        // The previous bitmap is form-owned, so it is released before it is replaced by a copy.
        packageIcon.Image?.Dispose();
        packageIcon.Image = new Bitmap(image);
    }

    /// <summary>
    /// Null or whitespace values produce no row, so every row shown has a value.
    /// </summary>
    private void Add(string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            properties.Rows.Add(name, value);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The load is cancelled first, so pending awaits skip their control updates.
            loading?.Cancel();
            packageIcon.Image?.Dispose();
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Designer
    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// Five rows: header at 64 px, grid at 60 %, tabs at 40 %, status at 30 px and the close button
    /// at 38 px.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new System.ComponentModel.ComponentResourceManager(
            typeof(PackagePropertiesForm));
        components = new System.ComponentModel.Container();
        layout = new TableLayoutPanel();
        header = new TableLayoutPanel();
        packageIcon = new PictureBox();
        title = new Label();
        properties = new DataGridView();
        propertyName = new DataGridViewTextBoxColumn();
        propertyValue = new DataGridViewTextBoxColumn();
        tabs = new TabControl();
        descriptionPage = new TabPage();
        releasePage = new TabPage();
        installationPage = new TabPage();
        versionsPage = new TabPage();
        description = new TextBox();
        releaseNotes = new TextBox();
        installationNotes = new TextBox();
        versions = new ListBox();
        status = new Label();
        close = new RendarenButton();
        layout.SuspendLayout();
        header.SuspendLayout();
        packageIcon.BeginInit();
        properties.BeginInit();
        SuspendLayout();
        layout.Dock = DockStyle.Fill;
        layout.ColumnCount = 1;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.Padding = new Padding(12);
        layout.RowCount = 5;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(properties, 0, 1);
        layout.Controls.Add(tabs, 0, 2);
        layout.Controls.Add(status, 0, 3);
        layout.Controls.Add(close, 0, 4);
        header.Dock = DockStyle.Fill;
        header.ColumnCount = 2;
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.RowCount = 1;
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        header.Controls.Add(packageIcon, 0, 0);
        header.Controls.Add(title, 1, 0);
        packageIcon.Dock = DockStyle.Fill;
        packageIcon.SizeMode = PictureBoxSizeMode.Zoom;
        title.Dock = DockStyle.Fill;
        title.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        title.TextAlign = ContentAlignment.MiddleLeft;
        resources.ApplyResources(title, "title");
        properties.Name = "properties";
        properties.Dock = DockStyle.Fill;
        properties.ReadOnly = true;
        properties.AllowUserToAddRows = false;
        properties.AllowUserToDeleteRows = false;
        properties.RowHeadersVisible = false;
        properties.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        properties.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        properties.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        properties.Columns.AddRange(new DataGridViewColumn[] { propertyName, propertyValue });
        resources.ApplyResources(propertyName, "propertyName");
        propertyName.FillWeight = 28F;
        resources.ApplyResources(propertyValue, "propertyValue");
        propertyValue.FillWeight = 72F;
        tabs.Dock = DockStyle.Fill;
        tabs.Controls.Add(descriptionPage);
        tabs.Controls.Add(releasePage);
        tabs.Controls.Add(installationPage);
        tabs.Controls.Add(versionsPage);
        resources.ApplyResources(descriptionPage, "descriptionPage");
        descriptionPage.Controls.Add(description);
        resources.ApplyResources(releasePage, "releasePage");
        releasePage.Controls.Add(releaseNotes);
        resources.ApplyResources(installationPage, "installationPage");
        installationPage.Controls.Add(installationNotes);
        resources.ApplyResources(versionsPage, "versionsPage");
        versionsPage.Controls.Add(versions);
        description.Dock = DockStyle.Fill;
        description.Multiline = true;
        description.ReadOnly = true;
        description.ScrollBars = ScrollBars.Vertical;
        releaseNotes.Dock = DockStyle.Fill;
        releaseNotes.Multiline = true;
        releaseNotes.ReadOnly = true;
        releaseNotes.ScrollBars = ScrollBars.Vertical;
        installationNotes.Dock = DockStyle.Fill;
        installationNotes.Multiline = true;
        installationNotes.ReadOnly = true;
        installationNotes.ScrollBars = ScrollBars.Vertical;
        versions.Dock = DockStyle.Fill;
        versions.HorizontalScrollbar = true;
        status.Dock = DockStyle.Fill;
        status.AutoEllipsis = true;
        status.TextAlign = ContentAlignment.MiddleLeft;
        resources.ApplyResources(close, "close");
        close.DialogResult = DialogResult.Cancel;
        close.Anchor = AnchorStyles.Right;
        close.Size = new Size(110, 30);
        CancelButton = close;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(820, 760);
        MinimumSize = new Size(640, 560);
        Font = new Font("Segoe UI", 10F);
        Controls.Add(layout);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Text = "Paketeigenschaften";
        layout.ResumeLayout(false);
        header.ResumeLayout(false);
        packageIcon.EndInit();
        properties.EndInit();
        ResumeLayout(false);
    }
    #endregion
}
