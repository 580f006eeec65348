/*
 * Resolves one package's current state, then skips it, installs it, or upgrades it, and returns
 * the result of whichever step ran.
 */
namespace RENDAREN.WinGet;

internal static class PackageDeployment
{
   internal static Task<OperationResult> RunAsync(PackageInfo package, IProgress<OperationProgress> progress, CancellationToken token)
      => RunAsync(package, progress, token, PackageAgent.ResolveAsync, PackageAgent.InstallAsync, PackageAgent.UpgradeAsync);

   /// <summary>
   /// The resolve, install and upgrade steps are passed in as delegates; the overload above
   /// supplies the PackageAgent methods.
   /// </summary>
   internal static async Task<OperationResult> RunAsync(PackageInfo package, IProgress<OperationProgress> progress,
                                                        CancellationToken token,
                                                        Func<PackageInfo, CancellationToken, Task<PackageInfo>> resolve,
                                                        Func<PackageInfo, IProgress<OperationProgress>, CancellationToken, Task<OperationResult>> install,
                                                        Func<PackageInfo, IProgress<OperationProgress>, CancellationToken, Task<OperationResult>> upgrade)
   {
      token.ThrowIfCancellationRequested();
      var resolved = await resolve(package, token);
      token.ThrowIfCancellationRequested();
      // An installed package with no update available counts as a successful skip, and neither
      // install nor upgrade is called.
      if (resolved.Installed && !resolved.UpdateAvailable)
      {
         return new OperationResult(resolved.Id, resolved.Name, true, Strings.Result_Skipped, "", false);
      }

      var result = await (resolved.Installed ? upgrade(resolved, progress, token) : install(resolved, progress, token));
      // Only a successful upgrade has its status replaced with the upgraded text; an install, or
      // any failure, keeps the step's own status.
      return result.Succeeded && resolved.Installed
         ? result with { Status = Strings.Row_Upgraded }
         : result;
   }
}
