/*
 * Record shapes for a manifest of setup entries observed on one device and BIOS version, each
 * naming a menu and prompt.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.Firmware;

internal sealed record SetupPhotoManifest(
    string Device,
    string BiosVersion,
    SetupPhotoReference[] Entries)
{
    public string? ObservationContext { get; init; }
}

internal sealed record SetupPhotoReference(
    string Menu,
    string Prompt,
    ushort? QuestionId = null,
    string[]? Options = null,
    string? TargetMenu = null)
{
    public string? ObservedValue { get; init; }
    public string? ObservationNote { get; init; }
    /// <summary>
    /// Marks an observed value that may differ from the setting's usual state.
    /// </summary>
    public bool MayHaveBeenTemporarilyChanged { get; init; }
}
