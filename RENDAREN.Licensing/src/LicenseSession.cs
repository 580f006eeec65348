using System.Reflection;
using System.Text.Json;

namespace RENDAREN.Licensing;

public enum LicenseStatus { NotRequired, Valid, Missing, Invalid, Expired }

public sealed record LicenseImportResult(bool Success, string? LicensedTo, string? Error);

/// <summary>A licence file: the claims as JSON text and the vendor's signature over it (Base64).</summary>
public sealed record LicenseEnvelope(string Payload, string Signature);

internal static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>distribution.json beside the program; without a <c>licensing</c> section the distribution is personal.</summary>
public sealed class DistributionPolicy
{
    public LicensingPolicy? Licensing { get; init; }

    public static DistributionPolicy Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "distribution.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<DistributionPolicy>(File.ReadAllText(path), JsonDefaults.Options) ?? new()
            : new();
    }
}

public sealed class LicensingPolicy
{
    public string Mode { get; init; } = "personal";
    public string? Audience { get; init; }
    public IReadOnlyDictionary<string, string> ToolCapabilities { get; init; } = new Dictionary<string, string>();
    /// <summary>Capability each program needs, by its assembly name.</summary>
    public IReadOnlyDictionary<string, string> ComponentCapabilities { get; init; } = new Dictionary<string, string>();

    public bool AllowsStartup(LicenseDecision decision) => Mode == "personal" || decision.Status == LicenseStatus.Valid;
}

public sealed record ComponentPolicy(string Component, string? RequiredCapability)
{
    public static ComponentPolicy? Load()
    {
        var component = Assembly.GetEntryAssembly()?.GetName().Name;
        return component is not null && DistributionPolicy.Load().Licensing?.ComponentCapabilities.TryGetValue(component, out var capability) == true
            ? new(component, capability) : null;
    }
}

/// <summary>
/// Checks the vendor signature of a licence. The vendor's public key is not part of this source tree,
/// so no signature can be confirmed and every licence is refused.
/// </summary>
internal static class LicenseVerifier
{
    public static bool TryVerify(LicenseEnvelope envelope, out LicenseClaims? claims, out string? failure)
    {
        claims = null;
        failure = "license signature could not be verified: this build holds no vendor key";
        return false;
    }
}

internal sealed class LicenseSession(DistributionPolicy distribution, LicenseDecision decision)
{
    public DistributionPolicy Distribution { get; } = distribution;
    public LicenseDecision Decision { get; } = decision;

    public static LicenseSession Load()
    {
        DistributionPolicy distribution;
        try { distribution = DistributionPolicy.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(new() { Licensing = new() { Mode = "required" } }, new(LicenseStatus.Invalid, null, ex.Message, false));
        }
        if (distribution.Licensing is null or { Mode: "personal" })
            return new(distribution, new(LicenseStatus.NotRequired, null, null, false));

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "license.cpslicense");
        if (!File.Exists(path)) return new(distribution, new(LicenseStatus.Missing, null, "no license file", false));
        try
        {
            var claims = LicenseRuntime.VerifyLicenseFile(path);
            if (!string.Equals(claims.Product, distribution.Licensing.Audience, StringComparison.OrdinalIgnoreCase))
                return new(distribution, new(LicenseStatus.Invalid, claims, "license is for a different RENDAREN product", false));
            if (DateTimeOffset.UtcNow < claims.NotBeforeUtc - TimeSpan.FromMinutes(10))
                return new(distribution, new(LicenseStatus.Invalid, claims, "license validity has not started yet", false));
            return new(distribution, new(LicenseStatus.Valid, claims, null, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return new(distribution, new(LicenseStatus.Invalid, null, ex.Message, false));
        }
    }
}
