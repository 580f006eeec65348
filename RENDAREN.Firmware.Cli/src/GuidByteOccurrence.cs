/*
 * Holds one byte offset plus flags for a valid HII package list and for forms.
 */
namespace RENDAREN.Firmware.Cli;
public sealed record GuidByteOccurrence(int Offset, bool ValidHiiPackageList, bool ContainsForms);
