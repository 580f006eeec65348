namespace TextForms.Terminal;
/// <summary>Detected or supplied output capabilities of a console or remote terminal.</summary>
/// <remarks>Unknown values are represented explicitly rather than defaulting to capability.</remarks>
public sealed record TerminalCapabilities
{
    /// <summary>Gets the maximum color depth reported by evidence, or <see langword="null"/> if unknown.</summary>
    public TerminalColorDepth? ColorDepth { get; init; }
    /// <summary>Gets whether the terminal supports audible bell, or <see langword="null"/> if unknown.</summary>
    public bool? Bell { get; init; }
    /// <summary>Gets whether virtual terminal processing is reported as available.</summary>
    public bool? VirtualTerminal { get; init; }
    /// <summary>Gets whether pointer input is reported as supported.</summary>
    public bool? Mouse { get; init; }
    /// <summary>Gets whether the application is using a remote protocol such as SSH.</summary>
    public bool IsRemote { get; init; }
    /// <summary>Gets human-readable provenance for the inference.</summary>
    public string Evidence { get; init; } = "Unknown terminal";
    /// <summary>Infers conservative capabilities from environment strings.</summary>
    /// <param name="getEnvironmentVariable">Source of named environment values.</param>
    /// <param name="isWindows">Whether local Windows console APIs are available.</param>
    public static TerminalCapabilities Detect(Func<string, string?> getEnvironmentVariable, bool isWindows)
    {
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        string term = getEnvironmentVariable("TERM")?.Trim().ToLowerInvariant() ?? "";
        string colorTerm = getEnvironmentVariable("COLORTERM")?.Trim().ToLowerInvariant() ?? "";
        bool remote = !string.IsNullOrEmpty(getEnvironmentVariable("SSH_CONNECTION"))
            || !string.IsNullOrEmpty(getEnvironmentVariable("SSH_CLIENT"))
            || !string.IsNullOrEmpty(getEnvironmentVariable("SSH_TTY"));
        var result = new TerminalCapabilities { IsRemote = remote };
        if (term == "dumb") return result with { ColorDepth = TerminalColorDepth.Monochrome, VirtualTerminal = false, Evidence = "TERM=dumb" };

        bool multiplexer = term.StartsWith("screen", StringComparison.Ordinal) || term.StartsWith("tmux", StringComparison.Ordinal);
        if (!multiplexer && (colorTerm == "truecolor" || colorTerm == "24bit"))
            return result with { ColorDepth = TerminalColorDepth.TrueColor, VirtualTerminal = true, Evidence = $"COLORTERM={colorTerm}" };
        if (term.EndsWith("-direct", StringComparison.Ordinal))
            return result with { ColorDepth = TerminalColorDepth.TrueColor, VirtualTerminal = true, Evidence = $"TERM={term}" };
        if (term.EndsWith("-256color", StringComparison.Ordinal))
            return result with { ColorDepth = TerminalColorDepth.Ansi256, VirtualTerminal = true, Evidence = $"TERM={term}" };
        if (term is "xterm" or "vt100" or "vt220" or "linux" or "screen" or "tmux" or "ansi")
            return result with { ColorDepth = term is "vt100" or "vt220" ? TerminalColorDepth.Ansi8 : TerminalColorDepth.Ansi16, VirtualTerminal = true, Evidence = $"TERM={term}" };
        if (isWindows && !remote && term.Length == 0)
            return result with { ColorDepth = string.IsNullOrEmpty(getEnvironmentVariable("WT_SESSION")) ? TerminalColorDepth.Ansi16 : TerminalColorDepth.TrueColor, Evidence = "Local Windows console environment (not probed)" };
        return result;
    }
}
