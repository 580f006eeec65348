/*
 * Hosts one display-change session over a stream: commands come in through ReadAsync, and each
 * reply is written as one JSON line. The exit code tells the outcome: 65 for an unreadable or
 * invalid request, 78 when changes are not allowed, 0 once the change is committed or reverted,
 * and 1 when applying it failed. A change goes through the IDisplayBackend in a fixed order: read,
 * validate, capture a restore point, preview, then commit or restore.
 */
using System.Text.Json;
namespace RENDAREN.Display;

public static partial class DisplayGuard
{
    /// <summary>
    /// One preview session: the first command ("preview" with a change, or "profile") is checked and
    /// previewed, the reply carries the countdown, and a "keep" within it commits. Anything else -
    /// "revert", silence, a closed pipe - restores the captured configuration.
    /// </summary>
    public static async Task<int> RunAsync(Stream pipe, IDisplayBackend display, Func<bool> allowed, int seconds = 15)
    {
        // leaveOpen keeps the pipe open when the reader is disposed, since replies are written to
        // the same stream; text is UTF-8 without a BOM.
        using var reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false), false, 1024, true);
        GuardCommand command;
        try { command = await ReadAsync<GuardCommand>(reader, CancellationToken.None); }
        catch (Exception error) when (error is IOException or InvalidOperationException or JsonException)
        {
            WriteFailure(error.Message);
            await ReplyAsync(pipe, new("invalid", Error: error.Message));
            return 65;
        }
        if (!allowed())
        {
            await ReplyAsync(pipe, new("denied", Error: "Changing the display settings is not allowed."));
            return 78;
        }
        var current = display.Read();
        // A profile is mapped onto the current layout and checked against the fingerprint the
        // client sent, or else the current one; any other action leaves change null.
        DisplayChange? change = command switch
        {
            { Action: "preview", Change: { } requested } => requested,
            { Action: "profile", Profile: { } profile } => DisplayProfiles.ToChange(profile, current, command.ExpectedFingerprint ?? current.Fingerprint),
            _ => null
        };
        // A missing change is reported as the single failure "Request".
        var failures = change is null ? ["Request"] : DisplayLayout.Validate(current, change);
        if (failures.Count != 0)
        {
            await ReplyAsync(pipe, new("invalid", current, string.Join(",", failures)));
            return 65;
        }
        // Captured before the preview so that both the revert path and the failure path can
        // restore it.
        var restorePoint = display.CaptureRestorePoint();
        try
        {
            display.Preview(change!);
            await ReplyAsync(pipe, new("preview", display.Read(), Seconds: seconds));
            // The second read starts only after the preview reply and races a timer of seconds.
            // With the default 15, these all revert: no keep within 15 s, a faulted read from a
            // closed pipe, or any other action. The read is not cancelled when the timer wins.
            var decision = ReadAsync<GuardCommand>(reader, CancellationToken.None);
            var keep = await Task.WhenAny(decision, Task.Delay(TimeSpan.FromSeconds(seconds))) == decision
                && decision.Status == TaskStatus.RanToCompletion && decision.Result.Action == "keep";
            if (keep) display.Commit();
            else display.Restore(restorePoint);
            await ReplyAsync(pipe, new(keep ? "committed" : "reverted", display.Read()));
            return 0;
        }
        catch (Exception error)
        {
            WriteFailure(error.ToString());
            // A failing restore is logged and swallowed so the client still gets the failed reply.
            try { display.Restore(restorePoint); } catch (Exception restore) { WriteFailure(restore.ToString()); }
            await ReplyAsync(pipe, new("failed", Error: error.Message));
            return 1;
        }
    }

    static async Task ReplyAsync(Stream pipe, GuardReply reply)
    {
        using var writer = new PipeWriter(pipe);
        // Write errors on a closed or disposed pipe are logged rather than thrown, so the exit
        // code still reflects the display outcome.
        try { await writer.WriteAsync(JsonSerializer.Serialize(reply) + "\n"); }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { WriteFailure(error.Message); }
    }
}
