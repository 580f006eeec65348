/*
 * Immutable records carry package metadata, icon references, tool status and operation progress as
 * plain values. Optional package fields are init-only properties that default to empty strings or
 * empty lists rather than null.
 */
using System.Text.Json;
using Microsoft.Management.Deployment;
using TextForms;

namespace RENDAREN.WinGet;

/// <summary>
/// Sha256 is kept as raw bytes.
/// </summary>
public sealed record PackageIconInfo(string Url, byte[] Sha256);

public sealed record PackageDetails(
    string Id,
    string Name,
    string Publisher,
    string Description,
    string Homepage,
    string License,
    string LicenseUrl,
    string ReleaseNotesUrl,
    IReadOnlyList<string> Versions)
{
    public string AvailableVersion { get; init; } = "";
    public string Author { get; init; } = "";
    public string PublisherUrl { get; init; } = "";
    public string SupportUrl { get; init; } = "";
    public string PrivacyUrl { get; init; } = "";
    public string Copyright { get; init; } = "";
    public string Locale { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public string InstallationNotes { get; init; } = "";
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<PackageIconInfo> Icons { get; init; } = [];
}

public sealed record WinGetStatus(bool Available, string Version, IReadOnlyList<string> Sources, string Error)
{
    public string? TechnicalDetails { get; init; }
    /// <summary>
    /// Defaults to true, so a status built without setting it still allows installation.
    /// </summary>
    public bool CanInstall { get; init; } = true;
}

public sealed record OperationProgress(string Stage, int Percent);
