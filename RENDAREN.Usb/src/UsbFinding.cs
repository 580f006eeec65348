namespace RENDAREN.Usb;

/// <summary>one line appended to the device tree</summary>
public sealed record UsbFinding
(
    FindingLevel Level,
    string Text,
    FindingConfidence Confidence = FindingConfidence.Reported,
    string? Source = null
);

public sealed record UsbBadge (string Text, string Evidence, bool Failed = false);
