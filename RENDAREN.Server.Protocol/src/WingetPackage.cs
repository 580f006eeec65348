/*
 * Immutable package id with an optional version, checked against fixed character patterns.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace RENDAREN.Server.Protocol;

public sealed record WingetPackage(string Id, string? Version = null)
{
    public const int MaxPerTask = 20;

    /// <summary>
    /// An id is 1 to 128 characters and must start with a letter or digit.
    /// </summary>
    private static readonly Regex IdPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9.+_-]{0,127}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A version follows the same rule but is capped at 64 characters.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9.+_-]{0,63}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Left out of JSON; a null Version passes, so only Id must match.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Id is not null
        && IdPattern.IsMatch(Id)
        && (Version is null || VersionPattern.IsMatch(Version));
}
