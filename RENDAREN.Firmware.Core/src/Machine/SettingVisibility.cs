/*
 * Declares the results of evaluating a setup setting's visibility and of routing its writes. Each
 * visibility result holds a category and reason, plus one explanation per condition with the
 * question values it read. A backend resolution names the route, provider and target that a
 * setting's writes go to.
 */
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

public enum VisibilityCategory { Visible, GrayedOut, Disabled, Suppressed, Unknown, Unreachable }

public enum ConditionUnknownCause { None, MissingValue, UnsupportedOpcode, MalformedExpression }

public sealed record ConditionRead(ushort Id, ulong? Value);

public sealed record ConditionExplanation(string Type, FirmwareSetupConditionState State, ConditionUnknownCause Cause, string? UnknownDetail,
    IReadOnlyList<ConditionRead> Reads)
{
    /// <summary>
    /// Appends the cause and detail only when a cause is set, then each read as a four-digit hex id
    /// with its value or "?"; a read of id 18 with no value renders as 0x0012=?.
    /// </summary>
    public override string ToString() =>
        $"{Type}={State}" + (Cause == ConditionUnknownCause.None ? "" : $" ({Cause}: {UnknownDetail})")
        + (Reads.Count == 0 ? "" : " [" + string.Join(", ", Reads.Select(x => $"0x{x.Id:X4}={(x.Value?.ToString() ?? "?")}")) + "]");
}

public sealed record SettingVisibility(VisibilityCategory Category, string Reason, bool IsHidden, IReadOnlyList<ConditionExplanation> Conditions);

public enum SettingBackendRoute { HiiSetup, MappedHiiNameValue, OsSpecificNativeProvider, VendorPrivate }

public sealed record SettingBackendResolution(SettingBackendRoute Route, string Provider, string Target, string Detail);
