using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.Admin.Tests;

/// <summary>Points the repair journal at a folder of the test run, before the program first touches it.</summary>
static class Scratch
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rendaren-admin-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize() => Environment.SetEnvironmentVariable("RENDAREN_REPAIR_HISTORY_PATH", Path.Combine(Folder, "Repairs"));

    /// <summary>Runs window code on one STA thread for the whole run: Mono's WinForms keeps to the first thread that used it.</summary>
    public static void Ui(Action test) => StaThread.Run(test);
}
