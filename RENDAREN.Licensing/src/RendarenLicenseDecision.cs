/*
 * Turns a lazily loaded license session into runtime answers: whether the program may start, which
 * capabilities are granted, and what message to show when something is blocked. LicenseDecision
 * holds a status plus claims and re-checks expiry against a given time. LicenseRuntime loads the
 * session once, applies the current UTC time on every read of Current, and consults the
 * distribution's licensing policy for startup, tool capabilities and imports. ImportLicense checks
 * a license file against that policy before copying it into local application data.
 */
namespace RENDAREN.Licensing;

/// <summary>
/// GremlinMode only changes which text BlockedMessage shows; HasCapability never reads it.
/// </summary>
public sealed record LicenseDecision(LicenseStatus Status, LicenseClaims? Claims, string? Reason, bool GremlinMode)
{
    /// <summary>
    /// Only a Valid decision can become Expired: if ExpiresAtUtc is one second before now, a copy
    /// with Status Expired is returned. A null expiry, or any other status, returns this unchanged.
    /// </summary>
    public LicenseDecision At(DateTimeOffset now) =>
        Status == LicenseStatus.Valid && Claims?.ExpiresAtUtc is { } expiresAt && now > expiresAt ?
        this with { Status = LicenseStatus.Expired } : this;

    /// <summary>
    /// NotRequired grants every capability. Valid grants a capability listed by name, ignoring
    /// case, or every capability when the list contains "*". Any other status, or a null capability
    /// list, grants nothing.
    /// </summary>
    public bool HasCapability(string capability) =>
        Status == LicenseStatus.NotRequired ||
        (Status == LicenseStatus.Valid &&
        (Claims?.Capabilities?.Contains("*", StringComparer.OrdinalIgnoreCase) == true ||
         Claims?.Capabilities?.Contains(capability, StringComparer.OrdinalIgnoreCase) == true));
}

public static class LicenseRuntime
{
    /// <summary>
    /// Lazy&lt;T&gt; is thread-safe by default, so the session is loaded once, on first use of any
    /// member below, and then reused.
    /// </summary>
    static readonly Lazy<LicenseSession> Session = new(() => LicenseSession.Load());

    /// <summary>
    /// Each read re-applies the clock to the stored decision, so a license can turn Expired while
    /// the program is running.
    /// </summary>
    public static LicenseDecision Current => Session.Value.Decision.At(DateTimeOffset.UtcNow);
    /// <summary>
    /// Without a licensing section the distribution counts as personal, and startup is allowed.
    /// </summary>
    public static string Mode => Session.Value.Distribution.Licensing?.Mode ?? "personal";
    public static bool StartupAllowed => Session.Value.Distribution.Licensing?.AllowsStartup(Current) ?? true;

    public static string StartupBlockedMessage()
    {
        // Any UI culture whose two-letter code is de gets German text; all others get English.
        var german = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        // Only Expired gets the expiry wording; every other status gets the missing-or-invalid
        // message.
        return Current.Status == LicenseStatus.Expired
            ? german ? "Diese RENDAREN-Beta ist abgelaufen und kann nicht mehr gestartet werden. Bitte installiere eine aktuelle RENDAREN-Version."
                     : "This RENDAREN beta has expired and can no longer be started. Please install a current RENDAREN version."
            : german ? "Diese RENDAREN-Beta benötigt eine gültige Beta-Lizenz. Die Lizenz fehlt oder konnte nicht bestätigt werden. Bitte installiere die Beta erneut aus dem offiziellen Paket."
                     : "This RENDAREN beta requires a valid beta license. The license is missing or could not be validated. Please reinstall the beta from the official package.";
    }

    /// <summary>
    /// Checks the signature only and returns the claims, without the product, time-window or mode
    /// checks that ImportLicense applies. A null document or a failed signature throws
    /// InvalidDataException; read and JSON errors propagate as thrown.
    /// </summary>
    public static LicenseClaims VerifyLicenseFile(string path)
    {
        var envelope = System.Text.Json.JsonSerializer.Deserialize<LicenseEnvelope>(
            File.ReadAllText(path), JsonDefaults.Options);
        if (envelope is null || !LicenseVerifier.TryVerify(envelope, out var claims, out _) || claims is null)
            throw new InvalidDataException("License signature could not be verified.");
        return claims;
    }

    public static bool HasCapability(string capability) => Current.HasCapability(capability);
    /// <summary>
    /// Returns null when the distribution has no licensing section or the tool id has no mapped
    /// capability.
    /// </summary>
    public static string? RequiredCapabilityForTool(string toolId) =>
        Session.Value.Distribution.Licensing?.ToolCapabilities.TryGetValue(toolId, out var c) == true ? c : null;

    public static ComponentAccess CheckCurrentComponent()
    {
        // A blocked startup denies the component before its policy is read, and reports no
        // required capability.
        if (!StartupAllowed)
            return new ComponentAccess(false, null, Current.Status, Current.GremlinMode);
        var required = ComponentPolicy.Load()?.RequiredCapability;
        // A component with no policy or an empty capability is allowed under any decision that
        // passed startup.
        if (string.IsNullOrEmpty(required))
            return new ComponentAccess(true, null, Current.Status, Current.GremlinMode);
        return HasCapability(required)
            ? new ComponentAccess(true, required, Current.Status, Current.GremlinMode)
            : new ComponentAccess(false, required, Current.Status, Current.GremlinMode);
    }

    public static LicenseImportResult ImportLicense(string sourcePath)
    {
        try
        {
            var source = Path.GetFullPath(sourcePath);
            if (!File.Exists(source)) return new LicenseImportResult(false, null, "license file not found");

            var envelope = System.Text.Json.JsonSerializer.Deserialize<LicenseEnvelope>(
                File.ReadAllText(source), JsonDefaults.Options);
            if (envelope is null) return new LicenseImportResult(false, null, "license file is empty or invalid");
            if (!LicenseVerifier.TryVerify(envelope, out var claims, out var failure) || claims is null)
                return new LicenseImportResult(false, null, failure ?? "license signature is invalid");

            var policy = DistributionPolicy.Load().Licensing;
            // The property pattern compares Mode to "required" exactly, so a null, personal or
            // differently cased mode rejects the import; the holder name is still returned for
            // display.
            if (policy is not { Mode: "required" })
                return new LicenseImportResult(false, claims.LicensedTo, "this RENDAREN distribution does not accept customer licences");
            // The license product must equal the policy audience, ignoring case.
            if (!string.Equals(claims.Product, policy.Audience, StringComparison.OrdinalIgnoreCase))
                return new LicenseImportResult(false, claims.LicensedTo, "license is for a different RENDAREN product");

            var now = DateTimeOffset.UtcNow;
            // Ten minutes of clock skew are tolerated: with NotBeforeUtc at 12:00, a now of 11:55
            // passes and 11:49 is rejected. Expiry below has no tolerance.
            if (now < claims.NotBeforeUtc - TimeSpan.FromMinutes(10))
                return new LicenseImportResult(false, claims.LicensedTo, "license validity has not started yet");
            if (claims.ExpiresAtUtc is { } expires && now > expires)
                return new LicenseImportResult(false, claims.LicensedTo, "license has expired");

            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENDAREN", "license.cpslicense");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var bytes = File.ReadAllBytes(source);
            // The original file bytes, not a re-serialized envelope, are written under a unique
            // name in the target directory and then moved over license.cpslicense, rather than
            // writing the target directly.
            var temp = Path.Combine(Path.GetDirectoryName(target)!, "license-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, target, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return new LicenseImportResult(true, claims.LicensedTo, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            return new LicenseImportResult(false, null, ex.Message);
        }
    }

    public static string BlockedMessage(string subject)
    {
        // Checks run in order: a blocked startup overrides everything, then GremlinMode, then the
        // status-specific text.
        if (!StartupAllowed)
            return StartupBlockedMessage();

        if (Current.GremlinMode)
        {
            var german = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
            return german
                ? $"Wir fühlen uns geschmeichelt. Offenbar gefällt dir RENDAREN so gut, dass du wirklich alles versucht hast, um den vollen Funktionsumfang von {subject} weiter zu benutzen. 😄\n\nDie kostenlosen Personal-Funktionen bleiben verfügbar. Für diese Funktion brauchen wir aber wieder eine gültige Lizenz.\n\nEs wurde keine administrative Aktion ausgeführt."
                : $"We're flattered. Apparently you like RENDAREN enough to try very hard to keep the full {subject} feature set. 😄\n\nPersonal features remain available. This function needs a valid license again.\n\nNo administrative action was performed.";
        }

        // German arms come first because the unguarded English arms would match any culture. The
        // discard covers every status other than Missing and Expired.
        return Current.Status switch
        {
            LicenseStatus.Missing when System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" => $"Für {subject} wird eine gültige Lizenz benötigt. Die Personal-Funktionen bleiben verfügbar.",
            LicenseStatus.Expired when System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" => $"Die Lizenz für {subject} ist abgelaufen. Die Personal-Funktionen bleiben verfügbar.",
            LicenseStatus.Missing => $"{subject} requires a valid license. Personal features remain available.",
            LicenseStatus.Expired => $"The license for {subject} has expired. Personal features remain available.",
            _ when System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" => $"Die Lizenz für {subject} konnte nicht geprüft werden. Die Personal-Funktionen bleiben verfügbar.",
            _ => $"The license for {subject} could not be validated. Personal features remain available."
        };
    }
}

/// <summary>
/// RequiredCapability is null when startup was blocked or the component requires no capability.
/// </summary>
public sealed record ComponentAccess(bool Allowed, string? RequiredCapability,
    LicenseStatus Status, bool GremlinMode);
