using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.Admin.Tests;

/// <summary>Points the repair journal at a folder of the test run, before the program first touches it.</summary>
static class Scratch
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rendaren-admin-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize() => Environment.SetEnvironmentVariable("RENDAREN_REPAIR_HISTORY_PATH", Path.Combine(Folder, "Repairs"));

    private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = [];

    /// <summary>Runs window code on one STA thread for the whole run: Mono's WinForms keeps to the first thread that used it.</summary>
    public static void Ui(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { test(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static Scratch()
    {
        var thread = new Thread(() => { foreach (var next in work.GetConsumingEnumerable()) next(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
