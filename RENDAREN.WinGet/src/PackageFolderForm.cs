/*
 * Shows the files of one package folder in a read-only grid. Present must run first to set the
 * location and introduction text. The Shown event and the refresh button both call ReadAsync,
 * which scans on a worker thread through PackageFolderReview.Read and then fills the rows and
 * status on the UI thread. The loading field holds the running scan's token source, so only one
 * scan runs at a time and disposing the form cancels it. Open folder is enabled only after a scan
 * without error, and it checks the path again before launching the shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;
public partial class PackageFolderForm : RendarenDialog
{
    /// <summary>
    /// Non-null while a scan runs; ReadAsync uses it as a guard and Dispose cancels through it.
    /// </summary>
    CancellationTokenSource? loading;
    /// <summary>
    /// Stays empty until Present is called, so a scan started before then reads with the empty
    /// location.
    /// </summary>
    string location = "";

    public PackageFolderForm()
    {
        InitializeComponent();
        // In the designer no handlers are wired, so no scan starts there.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
        {
            return;
        }
        GridCopy.Attach(files);
        Shown += async (_, _) => await ReadAsync();
        refresh.Click += async (_, _) => await ReadAsync();
        openFolder.Click += (_, _) => OpenFolder();
    }
    internal void Present(PackageInfo package, bool afterUninstall)
    {
        // The local facts' location wins over the install location when present.
        location = package.LocalFacts?.Location ?? package.InstallLocation;
        Text = package.Name + " – " + Strings.Folder_Title;
        introduction.Text = (afterUninstall ? Strings.Folder_AfterUninstall : Strings.Folder_Introduction) +
                            Environment.NewLine + location;
    }

    async Task ReadAsync()
    {
        // A second request during a running scan is dropped, not queued.
        if (loading is not null)
        {
            return;
        }
        using CancellationTokenSource cts = loading = new();
        try
        {
            // Finally re-enables only refresh; openFolder comes back only when a snapshot has no
            // error.
            refresh.Enabled = openFolder.Enabled = false;
            status.Text = Strings.Folder_Loading;
            PackageFolderSnapshot snapshot = await Task.Run(() => PackageFolderReview.Read(location, cts.Token), cts.Token);
            // The await resumes on the UI thread; if the form closed meanwhile, Dispose has
            // cancelled the token and the grid must not be touched.
            if (IsDisposed || cts.IsCancellationRequested)
            {
                return;
            }
            files.Rows.Clear();
            foreach (PackageFolderItem item in snapshot.Items)
            {
                files.Rows.Add(item.RelativePath, item.Bytes, item.ModifiedUtc?.ToLocalTime(),
                               item.Link ? Strings.Folder_Link : "");
            }
            // An error replaces the count; otherwise Limited picks the other format, e.g. a scan
            // stopped at 500 items shows Folder_Limited with 500.
            status.Text = snapshot.Error ?? string.Format(
                snapshot.Limited ? Strings.Folder_Limited : Strings.Folder_Result, snapshot.Items.Count);
            openFolder.Enabled = snapshot.Error is null;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the guard only if it still refers to this scan's source, which the using
            // disposes on exit.
            if (ReferenceEquals(loading, cts))
            {
                loading = null;
            }
            if (!IsDisposed)
            {
                refresh.Enabled = true;
            }
        }
    }

    void OpenFolder()
    {
        try
        {
            string? path = PackageFolderReview.Root(location);
            // Checked again at click time because the folder may have changed since the scan.
            if (path is null || PackageFolderReview.HasLinkedAncestor(path) || !Directory.Exists(path))
            {
                return;
            }
            // The returned process handle is disposed at once; only the launch matters.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or
                                        InvalidOperationException)
        {
            // Launch failures go to the status line instead of escaping the click handler.
            status.Text = ex.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            loading?.Cancel();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }
}
