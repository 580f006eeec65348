using System;
using System.Collections.Generic;

namespace RENDAREN.Cli;

/// <summary>
/// The one answer of the application, whatever it was asked to do, including a refusal.
/// </summary>
/// <remarks>
/// Carries no credential and no path to a capture's contents: a caller receives what the
/// application computed, never the raw material it computed from.
/// </remarks>
public sealed record CliEnvelope
{
    /// <summary>The shape of this document.</summary>
    public const int CurrentSchema = 1;

    /// <summary>The version of the shape.</summary>
    public int SchemaVersion { get; init; } = CurrentSchema;

    /// <summary>The application that produced it.</summary>
    public required string Tool { get; init; }

    /// <summary>Its version.</summary>
    public required string ToolVersion { get; init; }

    /// <summary>The verb this is the answer to.</summary>
    public string Command { get; init; } = "";

    /// <summary>Which capture this is about - none of its material, only that one was made.</summary>
    public string CaptureId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>When the command began.</summary>
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>When it finished.</summary>
    public DateTimeOffset FinishedAt { get; init; }

    /// <summary><c>succeeded</c>, <c>refused</c>, or <c>failed</c>.</summary>
    public required string Status { get; init; }

    /// <summary>The same number the process exits with, so a caller may rely on either.</summary>
    public int ExitCode { get; init; }

    /// <summary>Where the findings came from. Empty for a command that does not collect.</summary>
    public IReadOnlyList<CliSource> Sources { get; init; } = [];

    /// <summary>What was found.</summary>
    public IReadOnlyList<CliFinding> Findings { get; init; } = [];

    /// <summary>The audit of forced overrides. Empty in the normal case.</summary>
    public IReadOnlyList<CliOverride> Overrides { get; init; } = [];

    /// <summary>The command's own result, in its own shape. Typed <see cref="object"/> so it serialises as what it is.</summary>
    public object? Data { get; init; }

    /// <summary>Why it did not run.</summary>
    public CliError? Error { get; init; }
}
