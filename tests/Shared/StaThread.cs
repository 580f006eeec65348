// Mono's WinForms keeps to the thread that first used it: every window test of an assembly runs on this one STA thread.
internal static class StaThread
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = Start();

    static System.Collections.Concurrent.BlockingCollection<Action> Start()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    public static void Run(Action work)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() => { try { work(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) throw new Exception(failure.ToString(), failure);
    }
}
