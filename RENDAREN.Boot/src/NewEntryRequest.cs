/*
 * Carries the settings for a new boot entry as one immutable value.
 */
namespace RENDAREN.Boot;

public sealed record NewEntryRequest(NewEntryKind Kind, string Description, BcdDevice Device, string EfiPath, bool MakeDefault);
