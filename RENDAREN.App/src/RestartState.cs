using System.Text.Json;
using RENDAREN.Contracts;

namespace RENDAREN.App;

/// <summary>
/// Conversation carried across the one restart the practitioner already approved (DESIGN.md
/// §22.3), so that a restart *to install a component* lands in the same tool they were in —
/// inside the tool that asked, not at the menu having lost their place.
///
/// <para>It is small on purpose: a component belongs to a tool, not to a screen, so remembering
/// the tool is what survives a restart — the pane it had open is too, because it travels in
/// <see cref="Navigation"/>, and that is information the tool already persists for itself rather
/// than state the shell is inventing.</para>
///
/// <para>It is handed over on the command line of the restarted process as base64url-encoded
/// JSON. Anything missing, oversized or unreadable is dropped rather than guessed at.</para>
/// </summary>
internal sealed record RestartState(string ToolId, RendarenNavigationRequest? Navigation)
{
    private const string Option = "--restore-state";

    // Longer than any state this could carry; small enough that reading can never allocate
    // something silly.
    private const int MaxEncodedLength = 32 * 1024;

    /// <summary>
    /// The command-line half of the route — shell plumbing, in exactly the way
    /// <c>--component install</c> and <c>--crash-report</c> are (DESIGN.md §3.3).
    /// </summary>
    /// <example><code>RENDAREN.App.exe --restore-state &lt;base64url&gt;</code></example>
    internal string ToArgument() =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>Recovers the state, or none at all when there is none or it is unreadable.</summary>
    internal static RestartState? FromArguments(string[] args)
    {
        var index = Array.IndexOf(args, Option);
        if (index < 0 || index + 1 >= args.Length) return null;

        var value = args[index + 1];
        if (value.Length is 0 or > MaxEncodedLength) return null;

        try
        {
            var encoded = value.Replace('-', '+').Replace('_', '/');
            encoded += (encoded.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
            return JsonSerializer.Deserialize<RestartState>(Convert.FromBase64String(encoded)) is { ToolId.Length: > 0 } state
                ? state
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
