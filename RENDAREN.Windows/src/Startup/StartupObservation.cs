namespace RENDAREN.Windows.Startup;

/// <summary>A startup alteration observed between two reads of the startup inventory.</summary>
/// <remarks>
/// The history compares the snapshot from the previous saved state with the newly read state.
/// An absent prior snapshot (<see cref="Before" /> is <see langword="null" />) marks an added item and an absent
/// current snapshot (<see cref="After" /> is <see langword="null" />) marks a removed item.
/// The first observation without a prior baseline records no observations.
/// </remarks>
/// <param name="ObservedAtUtc">The observation time in UTC.</param>
/// <param name="Key">The stable startup item key from <see cref="StartupEntry.Key" />.</param>
/// <param name="Kind">The kind of alteration: added, removed, a changed state or a changed command.</param>
/// <param name="Before">The prior snapshot; <see langword="null" /> when the entry did not exist.</param>
/// <param name="After">The current snapshot; <see langword="null" /> when the entry was removed.</param>
/// <param name="ByRendaren">Whether the change was made by a RENDAREN action.</param>
public sealed record StartupObservation(DateTime ObservedAtUtc, string Key, StartupObservationKind Kind, StartupSnapshot? Before, StartupSnapshot? After, bool ByRendaren);
