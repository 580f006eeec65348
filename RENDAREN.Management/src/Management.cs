/*
 * Holds an installation's management state and the unlock grants of each caller session, with
 * every public operation run under one lock. Each operation loads the state from the store, acts
 * on it, and ends by building a ManagementStatus for the caller's session through Describe. Unlock
 * checks a code against the stored keys with Totp.Match, records the matched step and opens a
 * timed grant, while wrong codes build up a failure count and then a growing wait. Import verifies
 * a signed file against the vendor keys, then installs, renews or releases the state. It unseals
 * the file's key secrets with a wrapping key that is either derived from a password or reused from
 * the stored state.
 */
using System.Security.Cryptography;

namespace RENDAREN.Management;

/// <summary>
/// Import copies Organisation and Kind into the stored state as the issuer name and kind.
/// </summary>
public sealed record ManagementCertificate(string Organisation, ManagementIssuerKind Kind, string PublicKey, string LicenseId, DateTimeOffset NotBeforeUtc, DateTimeOffset? ExpiresAtUtc);

/// <summary>
/// ManagementFile.Verify returns this pair on success, and Import deconstructs it into policy and
/// certificate.
/// </summary>
public sealed record VerifiedManagementFile(ManagementPolicy Policy, ManagementCertificate Certificate);

/// <summary>The state core. Every operation takes the session of the caller. The grant
/// belongs to the session, never to the install: a second account on the same workstation
/// holds no grant, and a session or a service with no grant sees <see cref="ManagementEngine.Status"/>
/// and nothing more.</summary>
public sealed class ManagementEngine
{
    /// <summary>
    /// The first four failures answer WrongCode with no wait, and the fifth and later ones set a
    /// wait.
    /// </summary>
    const int FreeAttempts = 5;
    static readonly TimeSpan MaxWait = TimeSpan.FromHours(1);

    readonly record struct Grant(DateTimeOffset UntilUtc, ManagementRole Role);

    readonly object gate = new();
    /// <summary>
    /// Grants are kept in memory only and are never written to the store, so a grant belongs to the
    /// session and not to the install.
    /// </summary>
    readonly Dictionary<ManagementSession, Grant> grants = new();

    IManagementStore store;
    IReadOnlyDictionary<string, string> vendorKeys;
    readonly Func<DateTimeOffset>? clock;
    readonly Action<ManagementAuditEntry>? audit;

    public ManagementEngine(IManagementStore store, IReadOnlyDictionary<string, string> vendorKeys, Func<DateTimeOffset>? clock = null, Action<ManagementAuditEntry>? audit = null)
    {
        this.store = store;
        this.vendorKeys = vendorKeys;
        this.clock = clock;
        this.audit = audit;
    }

    /// <summary>
    /// An injected clock replaces the system UTC time, and every timestamp and expiry check here
    /// reads it.
    /// </summary>
    DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public ManagementStatus Status(ManagementSession session)
    {
        lock (gate)
        {
            return Describe(Load(), session);
        }
    }

    public UnlockResult Unlock(ManagementSession session, string user, string code)
    {
        lock (gate)
        {
            var state = Load();
            // With no state, a store that is still marked reports NoService and an unmarked one
            // reports NotManaged.
            if (state is null) return new UnlockResult(store.Marked ? UnlockOutcome.NoService : UnlockOutcome.NotManaged, Describe(state, session));

            var now = Now;
            // The block is checked before any code is compared, so an attempt made during a wait
            // neither counts as a failure nor lengthens the wait.
            if (state.RetryAfterUtc is { } blockedUntil && blockedUntil > now)
                return new UnlockResult(UnlockOutcome.RateLimited, Describe(state, session));

            foreach (var key in state.Keys)
            {
                // Match is given the key's last used step and yields the matching step, or
                // nothing, in which case the next key is tried; the first key that matches wins.
                if (Totp.Match(key.Secret, code, now, key.LastStep) is not { } step) continue;

                // The step is recorded on every key of the same role, so the very same
                // code cannot be checked a second time in this window.
                var keys = state.Keys.Select(other => other.Role != key.Role ? other : other with { LastStep = step }).ToList();
                // Success resets the failure count and lifts any wait.
                state = state with { Keys = keys, Failures = 0, RetryAfterUtc = null };
                store.Save(state);

                // The grant lasts the policy's UnlockMinutes, carries the matched key's role and
                // replaces any earlier grant of this session.
                grants[session] = new Grant(now.AddMinutes(state.Policy.UnlockMinutes), key.Role);
                Audit("unlock", user, session, key.Role);
                return new UnlockResult(UnlockOutcome.Unlocked, Describe(state, session));
            }

            var fails = state.Failures + 1;
            // Traced: fails 5 gives 2^0 = 1 minute, fails 6 gives 2, fails 10 gives 32, and fails
            // 11 gives 64, which is capped to 60. The exponent cap of 10 only keeps the power
            // bounded, because MaxWait always wins first.
            TimeSpan? wait = fails >= FreeAttempts ? TimeSpan.FromMinutes(Math.Min(MaxWait.TotalMinutes, Math.Pow(2, Math.Min(fails - FreeAttempts, 10)))) : null;
            state = state with { Failures = fails, RetryAfterUtc = wait is { } w ? now + w : null };
            store.Save(state);

            Audit("unlock-failed", user, session, detail: $"attempt {fails}");
            // The failure that starts a wait already reports RateLimited instead of WrongCode.
            return new UnlockResult(wait is null ? UnlockOutcome.WrongCode : UnlockOutcome.RateLimited, Describe(state, session));
        }
    }

    public ManagementStatus Lock(ManagementSession session, string user)
    {
        lock (gate)
        {
            // Only this session's grant is removed, and the audit entry is written only if a grant
            // existed.
            if (grants.Remove(session))
                Audit("lock", user, session);
            return Describe(Load(), session);
        }
    }

    /// <summary>Verifies <c>file</c> against the trusted vendors, then installs, renews or
    /// releases the management it carries.</summary>
    public ImportResult Import(ManagementSession session, string user, bool administrator, byte[] file, string? password)
    {
        lock (gate)
        {
            var state = Load();

            // The file is verified before any state decision, and every verify error other than
            // the two named ones is reported as InvalidFile.
            var result = ManagementFile.Verify(file, vendorKeys, Now, out var verified);
            switch (result)
            {
                case ManagementFileError.UntrustedCertificate: return Refused(ImportOutcome.UntrustedCertificate);
                case ManagementFileError.CertificateExpired: return Refused(ImportOutcome.CertificateExpired);
                case not ManagementFileError.None: return Refused(ImportOutcome.InvalidFile);
            }

            var (policy, certificate) = verified!;
            // A null state is never the same speaker, so a first install always goes through the
            // administrator path.
            var sameSpeaker = state is not null
                && state.IssuerName.Equals(certificate.Organisation, StringComparison.OrdinalIgnoreCase)
                && state.Policy.CustomerId.Equals(policy.CustomerId, StringComparison.OrdinalIgnoreCase);

            if (sameSpeaker)
            {
                // The generation must strictly increase, so re-importing the same generation is
                // refused.
                if (policy.Generation <= state!.Policy.Generation) return Refused(ImportOutcome.OutdatedGeneration);
            }
            else
            {
                if (!administrator) return Refused(ImportOutcome.AdministratorRequired);

                // A file from a different organisation takes the installation away from whoever
                // runs it. Replacing an existing one needs an open window in this session.
                if (state is not null && (!grants.TryGetValue(session, out var grant) || grant.UntilUtc <= Now))
                    return Refused(ImportOutcome.OtherOrganisation);
            }

            if (policy.Release)
            {
                // Only the organisation and customer that installed the management can release it.
                if (!sameSpeaker) return Refused(ImportOutcome.InvalidFile);

                store.Clear();
                grants.Clear();
                state = null;
                Audit("released", user, session, detail: $"{certificate.Organisation}, generation {policy.Generation}");
                // State is null by now, so the status returned reflects only whether the store is
                // still marked.
                return Refused(ImportOutcome.Released);
            }

            var secrets = policy.Secrets;
            // A matching key id lets the stored wrapping key be reused with the new file's salt
            // and iterations, so no password is needed.
            var wrapping = sameSpeaker && state!.WrappingKeyId == secrets.KeyId
                ? new ManagementWrappingKey(state.WrappingKey!, Convert.FromBase64String(secrets.Salt), secrets.Iterations)
                : null;
            if (wrapping is null)
            {
                if (string.IsNullOrWhiteSpace(password)) return Refused(ImportOutcome.PasswordRequired);
                wrapping = ManagementFile.DeriveWrappingKey(password, secrets);
            }

            var keys = ManagementFile.Unseal(policy, wrapping);
            // Unseal returning null or no keys is read as a wrong password, and nothing is saved.
            if (keys is null || keys.Count == 0) return Refused(ImportOutcome.WrongPassword);

            var previous = state;
            state = new ManagementState
            {
                Policy = policy with { Secrets = null! },
                IssuerName = certificate.Organisation,
                IssuerKind = certificate.Kind,
                WrappingKey = wrapping.Key,
                WrappingKeyId = wrapping.Id,
                Keys = keys.Select(secret => new ManagementKeyState(
                    secret.Role,
                    secret.Secret,
                    // A re-issued key keeps its replay guard.
                    previous?.Keys.FirstOrDefault(old => CryptographicOperations.FixedTimeEquals(old.Secret, secret.Secret))?.LastStep ?? 0)).ToList(),
            };
            store.Save(state);

            // A file re-issued by the same organisation keeps the open windows.
            if (!sameSpeaker) grants.Clear();

            Audit("imported", user, session, detail: $"{certificate.Organisation}, {policy.CustomerName}, generation {policy.Generation}");
            return Refused(ImportOutcome.Imported);

            // Every exit, success included, goes through this helper; it describes whatever state
            // holds at that moment and audits only refusals.
            ImportResult Refused(ImportOutcome outcome)
            {
                if (outcome != ImportOutcome.Imported && outcome != ImportOutcome.Released)
                    Audit("import-refused", user, session, detail: outcome.ToString());
                return new ImportResult(outcome, Describe(state, session));
            }
        }
    }

    ManagementState? Load()
    {
        // These four failure kinds all read as no state; any other exception propagates to the
        // caller.
        try
        {
            return store.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            // Ciphertext taken from another machine decrypts to nothing. That must not be
            // mistaken for the installation being removed: the machine stays marked and
            // what was there is gone.
            return null;
        }
    }

    ManagementStatus Describe(ManagementState? state, ManagementSession session)
    {
        if (state is null)
            return store.Marked ? ManagementStatus.NoService : ManagementStatus.NotManaged;

        var now = Now;
        // As a side effect, every call prunes the expired grants of all sessions.
        foreach (var expired in grants.Where(entry => entry.Value.UntilUtc <= now).Select(entry => entry.Key).ToArray())
            grants.Remove(expired);

        var grant = grants.TryGetValue(session, out var g) ? g : (Grant?)null;

        return new ManagementStatus
        {
            Managed = true,
            IssuerName = state.IssuerName,
            IssuerKind = state.IssuerKind,
            CustomerName = state.Policy.CustomerName,
            Contact = state.Policy.Contact,
            UnlockedUntilUtc = grant?.UntilUtc,
            UnlockedBy = grant?.Role,
            LockedModules = state.Policy.LockedModules,
            LockedTools = state.Policy.LockedTools,
            FreeWrites = state.Policy.FreeWrites,
            RetryAfterUtc = state.RetryAfterUtc is { } blockedUntil && blockedUntil > now ? state.RetryAfterUtc : null,
        };
    }

    /// <summary>
    /// Without an audit callback this does nothing, and when one is set each entry is stamped with
    /// the engine clock.
    /// </summary>
    void Audit(string name, string user, ManagementSession session, ManagementRole? role = null, string? detail = null)
        => audit?.Invoke(new ManagementAuditEntry(Now, name, user, session.Id, role, detail));
}
