using System.Runtime.InteropServices;

namespace RENDAREN.WindowsUpdate;

/// <summary>
/// The single conversation with the operating system's own update client.
///
/// Screening and installation are not implemented here. They are delegated to
/// Microsoft's Windows Update Agent through its stable, documented COM interface,
/// so compatibility, dependency resolution and servicing-stack ordering are handed
/// to the component that owns them rather than re-derived by us.
/// </summary>
public static partial class UpdateAgent
{
    /// <summary>
    /// Installs the given updates, one at a time.
    ///
    /// The titles in <paramref name="updates"/> are display only. The updates are
    /// re-found by id on a session created here, so neither the client's list nor
    /// anything typed at a prompt can change what gets installed.
    /// </summary>
    public static async Task<InstallResult> InstallAsync(
        IReadOnlyList<UpdateItem>? updates,
        IProgress<InstallProgress>? progress,
        CancellationToken stop)
    {
        if (!IsElevated)
        {
            throw new UnauthorizedAccessException(Strings.Install_NeedsAdmin);
        }

        var wanted = (updates ?? Array.Empty<UpdateItem>())
            .Where(u => Guid.TryParse(u.Id, out _))
            .ToList();

        var session = CreateSession();
        var found = await FindAsync(session, wanted.Select(u => u.Id).ToList(), stop);

        if (session.CreateUpdateInstaller().IsBusy)
        {
            // The service serialises installs per machine. Refusing to queue is the
            // honest answer: a second concurrent install would otherwise fail with an
            // error that says nothing about what actually happened.
            throw new InvalidOperationException(Strings.Install_Busy);
        }

        var results = new List<InstallOutcome>();
        var cancelled = false;

        for (var index = 0; index < wanted.Count; index++)
        {
            if (cancelled || stop.IsCancellationRequested)
            {
                cancelled = true;
                results.Add(new InstallOutcome(wanted[index].Id, wanted[index].Title,
                    Strings.Result_Cancelled, Hex(0), false, false));
                continue;
            }

            var item = wanted[index];
            if (!found.TryGetValue(item.Id, out dynamic update))
            {
                results.Add(new InstallOutcome(item.Id, item.Title,
                    Strings.Result_NoLongerAvailable, Hex(0), false, false));
                continue;
            }

            // A driver or feature update can hold for an answer that no headless
            // session can give. Skipping it is the correct outcome.
            if ((bool)update.InstallationBehavior.CanRequestUserInput)
            {
                results.Add(new InstallOutcome(item.Id, item.Title,
                    Strings.Result_NeedsUserInput, Hex(0), false, false));
                continue;
            }

            try
            {
                if (!(bool)update.EulaAccepted)
                {
                    update.AcceptEula();
                }

                dynamic one = Create("Microsoft.Update.UpdateColl");
                one.Add(update);

                if (!(bool)update.IsDownloaded)
                {
                    progress?.Report(new InstallProgress(item.Id, index, wanted.Count, "Download", 0));

                    var downloader = session.CreateUpdateDownloader();
                    downloader.Updates = one;

                    var downloadCallback = new WuaJob(percent =>
                        progress?.Report(new InstallProgress(item.Id, index, wanted.Count, "Download", percent)));

                    dynamic download = downloader.BeginDownload(downloadCallback, downloadCallback, null);
                    using (stop.Register(() => Abort(download)))
                    {
                        await downloadCallback.Completed;
                    }

                    var downloadResult = downloader.EndDownload(download);
                    download.CleanUp();

                    var code = (int)downloadResult.ResultCode;
                    if (code == (int)WuaResult.Aborted)
                    {
                        cancelled = true;
                        results.Add(new InstallOutcome(item.Id, item.Title,
                            Strings.Result_Cancelled, Hex(0), false, false));
                        continue;
                    }
                    if (code is not ((int)WuaResult.Succeeded or (int)WuaResult.SucceededWithErrors))
                    {
                        results.Add(new InstallOutcome(item.Id, item.Title,
                            string.Format(Strings.Result_Download, ResultText(code).ToLowerInvariant()),
                            Hex((int)downloadResult.GetUpdateResult(0).HResult), false, false));
                        continue;
                    }
                }

                progress?.Report(new InstallProgress(item.Id, index, wanted.Count, "Installation", 0));

                var installer = session.CreateUpdateInstaller();
                installer.AllowSourcePrompts = false;
                installer.Updates = one;

                var installCallback = new WuaJob(percent =>
                    progress?.Report(new InstallProgress(item.Id, index, wanted.Count, "Installation", percent)));

                dynamic installation = installer.BeginInstall(installCallback, installCallback, null);
                await installCallback.Completed;

                var result = installer.EndInstall(installation).GetUpdateResult(0);
                installation.CleanUp();

                var outcome = (int)result.ResultCode;
                results.Add(new InstallOutcome(item.Id, item.Title, ResultText(outcome),
                    Hex((int)result.HResult),
                    (bool)result.RebootRequired,
                    outcome is (int)WuaResult.Succeeded or (int)WuaResult.SucceededWithErrors));
            }
            catch (COMException ex)
            {
                results.Add(new InstallOutcome(item.Id, item.Title,
                    Strings.Result_Failed + ": " + ErrorText(ex.HResult, ex.Message), Hex(ex.HResult), false, false));
            }
        }

        return new InstallResult(results, RebootRequired(), cancelled);
    }
}
