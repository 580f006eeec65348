/*
 * Helpers for the display tests: FakeDisplay records each backend call the guard makes, and
 * Support hosts UI code, waits for conditions, answers modal dialogs, builds connected pipe pairs
 * and runs the built executable as a separate process.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.Display.Tests;

/// <summary>A writable display of two monitors that records what the guard does to it.</summary>
sealed class FakeDisplay : IDisplayBackend
{
    /// <summary>
    /// 1920 × 1080 at 60 Hz and 1280 × 1024 at 60 and 75 Hz; both monitors list all three.
    /// </summary>
    public static readonly DisplayMode[] Modes = [new(1920, 1080, 60, 32), new(1280, 1024, 60, 32), new(1280, 1024, 75, 32)];
    public DisplayState State = new([
        new("A", @"\\.\DISPLAY1", "Left", 1, 0, 0, 1920, 1080, 60, 32, 0, true, 100, Modes, ConnectionIdentity: "edid-a"),
        new("B", @"\\.\DISPLAY2", "Right", 2, 1920, 0, 1280, 1024, 60, 32, 0, false, 100, Modes, ConnectionIdentity: "edid-b")], true);
    public readonly List<string> Calls = [];
    public DisplayChange? Previewed;
    public Exception? FailPreview;

    public DisplayState Read() => State;
    public object CaptureRestorePoint() { Calls.Add("capture"); return State; }
    public void Preview(DisplayChange change)
    {
        // The call is recorded before the failure is thrown, so a failed preview still appears in
        // Calls.
        Calls.Add("preview"); Previewed = change;
        if (FailPreview is not null) throw FailPreview;
        // Each monitor takes position, size, refresh rate and primary flag from the edit with its
        // Id; Single throws if the change has no edit or two edits for a monitor.
        State = State with { Monitors = State.Monitors.Select(m => change.Monitors.Single(e => e.Id == m.Id) is var e ? m with { X = e.X, Y = e.Y, Width = e.Width, Height = e.Height, Hertz = e.Hertz, Primary = e.Primary } : m).ToArray() };
    }
    public void Commit() => Calls.Add("commit");
    public void Restore(object restorePoint) { Calls.Add("restore"); State = (DisplayState)restorePoint; }
}

static class Support
{
    public static void Ui(Action test) => StaThread.Run(test);

    public static void OnForm<T>(Action<T> act) where T : Form
    {
        // Polls every 50 ms on the UI thread; the timer keeps ticking while a modal dialog runs
        // its own message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The timer is disposed before act runs, so act fires once, on the first visible modal
            // T.
            if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible && form.Modal) is { } form) { timer.Dispose(); act(form); }
        };
        timer.Start();
    }

    /// <summary>
    /// Searches the whole subtree; Single fails the test when the name is missing or used twice.
    /// </summary>
    public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    public static void PumpUntil(Func<bool> done)
    {
        // Pumps messages for up to 20 seconds; the final assert turns a timeout into a failure.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    /// <summary>A connected pipe pair under a name the guard accepts.</summary>
    public static async Task<(NamedPipeServerStream Owner, NamedPipeClientStream Worker)> Pipes()
    {
        // The prefix gives the name the form the guard accepts; the GUID keeps runs apart.
        var name = "rendaren-display-test-" + Guid.NewGuid().ToString("N");
        var owner = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var worker = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Server and client connect at once, since each side waits for the other; the client gives
        // up after 5 seconds.
        await Task.WhenAll(owner.WaitForConnectionAsync(), Task.Run(() => worker.Connect(5000)));
        return (owner, worker);
    }

    /// <summary>Runs RENDAREN.Display.exe with its data folder under <paramref name="data"/>.</summary>
    public static (int Exit, string Out, string Error) Exe(string data, params string[] args)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENDAREN.Display.exe") + "\" " + string.Join(" ", args))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using var process = Process.Start(start)!;
        // Closing stdin gives any read of input an immediate end of stream.
        process.StandardInput.Close();
        // Both streams are read concurrently so a full pipe can't stall the child before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output.Result, error.Result);
    }
}
