/*
 * Helpers that run WinForms test code on an STA thread and answer the dialogs it opens. OnForm
 * polls the open forms with a WinForms timer, so the timer ticks only while the test thread is
 * pumping messages, either in a modal loop or in PumpUntil. PumpUntil processes messages until a
 * condition holds or 20 seconds pass.
 */
using System.Runtime.ExceptionServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.SDK.Tests;

/// <summary>Runs window code on a thread of its own, and answers the dialogs it opens by code.</summary>
static class Ui
{
    /// <summary>
    /// Runs the test on an STA thread and rethrows its exception on the calling thread with the
    /// original stack trace.
    /// </summary>
    public static void Run(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { test(); }
            catch (Exception exception) { failure = exception; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Hands the next visible form of type <typeparamref name="T"/> other than <paramref name="except"/> to <paramref name="act"/>.</summary>
    public static void OnForm<T>(Action<T> act, Form? except = null) where T : Form
    {
        // Checks every 50 ms, and only while the thread that created the timer is processing
        // messages.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form != except && form.Visible) is { } form)
            {
                // The timer is disposed before act runs, so each call answers at most one form,
                // even if act opens another.
                timer.Dispose();
                act(form);
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Clicks the first button in the form whose DialogResult matches; it throws if there is none.
    /// </summary>
    public static void Click(Form form, DialogResult result) =>
        Descendants(form).OfType<Button>().First(button => button.DialogResult == result).PerformClick();

    public static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public static void PumpUntil(Func<bool> done)
    {
        // Gives up after 20 seconds, sleeping 10 ms between rounds of message processing.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // Fails the test if the condition still does not hold when time runs out.
        Assert.True(done());
    }
}
