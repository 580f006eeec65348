namespace RENDAREN.Storage.BitLocker;

/// <summary>Clears a copied secret from the clipboard after a fixed time.</summary>
internal static class ClipboardGuard
{
    private static System.Windows.Forms.Timer? timer;
    private static string? copied;
    private static BitLockerPrompts? owner;

    /// <summary>60 seconds, long enough to paste and short enough to matter.</summary>
    internal static TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Copies the secret and clears it again after the delay.</summary>
    public static void Copy(BitLockerPrompts prompts, string text)
    {
        prompts.SetClipboard(text);
        copied = text;
        owner = prompts;
        timer ??= new System.Windows.Forms.Timer();
        timer.Stop();
        timer.Interval = (int)Math.Max(1, Delay.TotalMilliseconds);
        timer.Tick -= Clear;
        timer.Tick += Clear;
        timer.Start();
    }

    /// <summary>True while a copied secret is waiting to be cleared.</summary>
    internal static bool Pending => copied is not null;

    /// <summary>Clears the clipboard, but only when it still holds our copy.</summary>
    internal static void Clear(object? sender = null, EventArgs? e = null)
    {
        timer?.Stop();
        if (copied is null || owner is null)
        {
            return;
        }
        try
        {
            // Never wipe something the user copied afterwards themselves.
            if (owner.GetClipboard() == copied)
            {
                owner.ClearClipboard();
            }
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Another process had locked it; try again on the next tick.
            timer?.Start();
            return;
        }
        copied = null;
        owner = null;
    }
}
