/*
 * Tests the management lock from start to finish with real cryptography. The Issuer fixture makes
 * an RSA vendor key pair and a signed certificate over the issuer's signing key, ManagementIssuer
 * produces customer files, and a ManagementPipeHost serves import, unlock, lock and status
 * requests. That host wraps a ManagementEngine and a machine store in a per-test folder. The
 * engine reads its clock through a delegate over the field now, so tests move time by assigning
 * that field between requests. Client tests replace the static ManagementClient.Marked and
 * Exchange delegates, and Dispose puts Marked back and deletes the folder.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RENDAREN.Management;
using Xunit;

namespace RENDAREN.Management.Tests;

/// <summary>A vendor key and an issuer made here, and a customer whose issuer key is the RFC 6238 test secret.</summary>
public sealed class Issuer
{
    /// <summary>
    /// As an IClassFixture this is built once and shared by every test in the class, so the RSA key
    /// pair is generated only once.
    /// </summary>
    public readonly AsymmetricCipherKeyPair Vendor;
    public readonly IReadOnlyDictionary<string, string> VendorKeys;
    public readonly IssuerData Data;
    public readonly IssuerCustomer Customer;

    public Issuer()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        Vendor = generator.GenerateKeyPair();
        // The key id "test-vendor" must match the KeyId that Certificate writes into its envelope.
        // The value is the base64 DER SubjectPublicKeyInfo of the vendor's public key.
        VendorKeys = new Dictionary<string, string>
        {
            ["test-vendor"] = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Vendor.Public).GetDerEncoded()),
        };
        var data = ManagementIssuer.WithNewSigningKey(new IssuerData());
        // The certificate covers the public key of the signing key just created. WithCertificate
        // is given VendorKeys and can return null, which the null-forgiving operator here does not
        // expect.
        Data = ManagementIssuer.WithCertificate(data, Certificate(data.PublicKey, "Test Systemhaus", null), VendorKeys)!;
        // The customer's issuer secret is replaced by the RFC 6238 test secret so that RfcCode is
        // a valid code at the tests' starting clock.
        Customer = ManagementIssuer.NewCustomer("Customer") with { IssuerSecret = "12345678901234567890"u8.ToArray() };
    }

    /// <summary>What the vendor hands the issuer: claims over its public key, signed with RSA-PSS.</summary>
    public string Certificate(string managementKey, string organisation, DateTimeOffset? expires)
    {
        // NotBeforeUtc is the Unix epoch, so every clock the tests set is after it. A null expiry
        // gives a certificate without an end; the refusal test passes yesterday to get an expired
        // one.
        var claims = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, LicenseId = "L-1", Product = "rendaren-management", LicensedTo = organisation,
            NotBeforeUtc = DateTimeOffset.FromUnixTimeSeconds(0), ExpiresAtUtc = expires,
            ManagementKey = managementKey, ManagementKind = "Systemhaus",
        });
        // RSA-PSS over SHA-256 with a 32-byte salt. The signature covers the exact payload bytes,
        // which are embedded as base64, so any change to the payload makes verification fail.
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
        signer.Init(true, Vendor.Private);
        signer.BlockUpdate(claims, 0, claims.Length);
        return JsonSerializer.Serialize(new
        {
            Schema = 1, KeyId = "test-vendor", Algorithm = "RSA-PSS-SHA256",
            Payload = Convert.ToBase64String(claims), Signature = Convert.ToBase64String(signer.GenerateSignature()),
        });
    }
}

/// <summary>
/// Each test gets its own instance, and with it its own store folder, session and clock. The folder
/// is created only by whatever writes into it, so Dispose checks that it exists first.
/// </summary>
public sealed class ManagementTests(Issuer issuer) : IClassFixture<Issuer>, IDisposable
{
    const string RfcCode = "287082"; // RFC 6238, SHA-1, T = 59 s, last six digits
    readonly string directory = Path.Combine(Path.GetTempPath(), "rendaren-management-" + Guid.NewGuid().ToString("N"));
    readonly ManagementSession session = new(1, 100);
    /// <summary>
    /// The clock starts at 59 seconds after the epoch, the time for which RfcCode is the RFC's
    /// expected code.
    /// </summary>
    DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(59);

    public void Dispose()
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        // Tests replace the static Marked delegate, so it is restored to the store's real check
        // for the tests that follow.
        ManagementClient.Marked = ManagementMachineStore.IsMarked;
    }

    /// <summary>
    /// The clock is passed as a closure over now, so later assignments to now change what this
    /// host's engine sees as the current time.
    /// </summary>
    ManagementPipeHost Host(IReadOnlyDictionary<string, string>? vendorKeys = null) =>
        new(new ManagementEngine(new ManagementMachineStore(directory), vendorKeys ?? issuer.VendorKeys, () => now));

    /// <summary>
    /// Imports run in their own session as user "admin", with administrator rights unless the
    /// caller turns them off.
    /// </summary>
    static ManagementResponse Import(ManagementPipeHost host, byte[] file, string? password, bool administrator = true) =>
        host.Handle(new ManagementRequest(1, "import", File: Convert.ToBase64String(file), Password: password), new(1, 100), "admin", administrator);

    /// <summary>
    /// Unlocks go through the shared session field as a non-administrator, so a later unlock, lock
    /// or status request with the same session sees the result.
    /// </summary>
    ManagementResponse Unlock(ManagementPipeHost host, string code) => host.Handle(new ManagementRequest(1, "unlock", code), session, "user", false);

    [Fact]
    public void Issued_file_is_imported_and_a_totp_code_unlocks_for_the_session()
    {
        var host = Host();
        var (file, _) = ManagementIssuer.NextFile(issuer.Data, issuer.Customer, now);

        var imported = Import(host, file, issuer.Customer.ActivationPassword);
        Assert.Equal(ImportOutcome.Imported, imported.Import);
        Assert.True(new ManagementMachineStore(directory).Marked);
        Assert.True(imported.Status.IsLocked(RendarenPermission.Module("rendaren.mmc")));
        Assert.Equal("Test Systemhaus", imported.Status.IssuerName);

        // A new host over the same folder unlocks, which shows that the import is read back from
        // the machine store and not kept in the first host.
        var unlocked = Unlock(Host(), RfcCode);
        Assert.Equal(UnlockOutcome.Unlocked, unlocked.Unlock);
        Assert.True(unlocked.Status.IsUnlocked(now));
        Assert.Equal(ManagementRole.Issuer, unlocked.Status.UnlockedBy);

        // A status request from a different session and user is not unlocked, so the unlock
        // belongs to the session that made it.
        Assert.False(host.Handle(new ManagementRequest(1, "status"), new(2, 100), "other", false).Status.IsUnlocked(now));
        // Sending the same code again is answered with WrongCode.
        Assert.Equal(UnlockOutcome.WrongCode, Unlock(host, RfcCode).Unlock);
        Assert.False(host.Handle(new ManagementRequest(1, "lock"), session, "user", false).Status.IsUnlocked(now));
    }

    [Fact]
    public void Import_refuses_what_the_rules_forbid_and_releases()
    {
        // The clock is moved far ahead so the certificate made with an expiry one day earlier has
        // already run out.
        now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        var host = Host();
        var (file, customer) = ManagementIssuer.NextFile(issuer.Data, issuer.Customer, now);

        // An engine with no vendor keys cannot verify the certificate, so the file is untrusted.
        Assert.Equal(ImportOutcome.UntrustedCertificate, Import(Host(new Dictionary<string, string>()), file, issuer.Customer.ActivationPassword).Import);
        var expired = issuer.Data with { Certificate = issuer.Certificate(issuer.Data.PublicKey, "Test Systemhaus", now.AddDays(-1)) };
        Assert.Equal(ImportOutcome.CertificateExpired, Import(host, ManagementIssuer.NextFile(expired, issuer.Customer, now).File, customer.ActivationPassword).Import);
        Assert.Equal(ImportOutcome.InvalidFile, Import(host, Tampered(file), customer.ActivationPassword).Import);
        Assert.Equal(ImportOutcome.AdministratorRequired, Import(host, file, customer.ActivationPassword, administrator: false).Import);
        Assert.Equal(ImportOutcome.WrongPassword, Import(host, file, "AAAA-BBBB").Import);
        // None of the refused imports may mark the machine as managed.
        Assert.False(new ManagementMachineStore(directory).Marked);

        Assert.Equal(ImportOutcome.Imported, Import(host, file, customer.ActivationPassword).Import);
        // Importing the same file a second time is refused as an outdated generation.
        Assert.Equal(ImportOutcome.OutdatedGeneration, Import(host, file, null).Import);
        var other = issuer.Data with { Certificate = issuer.Certificate(issuer.Data.PublicKey, "Other Systemhaus", null) };
        // The files after the first import come from the customer returned by NextFile, not from
        // the fixture's customer. A file signed under a certificate for another organisation is
        // refused.
        Assert.Equal(ImportOutcome.OtherOrganisation, Import(host, ManagementIssuer.NextFile(other, customer, now).File, null).Import);

        // A release file unmarks the machine, and the status reports it as no longer managed.
        var released = Import(host, ManagementIssuer.NextFile(issuer.Data, customer, now, release: true).File, null);
        Assert.Equal(ImportOutcome.Released, released.Import);
        Assert.False(released.Status.Managed);
        Assert.False(new ManagementMachineStore(directory).Marked);
    }

    [Fact]
    public void Wrong_codes_throttle_unlocking_until_the_wait_is_over()
    {
        now = DateTimeOffset.FromUnixTimeSeconds(1);
        var host = Host();
        Assert.Equal(ImportOutcome.Imported, Import(host, ManagementIssuer.NextFile(issuer.Data, issuer.Customer, now).File, issuer.Customer.ActivationPassword).Import);

        // Four wrong codes in a row are each answered with WrongCode. The fifth switches to
        // Throttled and sets the retry time one minute ahead.
        for (var attempt = 1; attempt < 5; attempt++) Assert.Equal(UnlockOutcome.WrongCode, Unlock(host, "000000").Unlock);
        var throttled = Unlock(host, "000000");
        Assert.Equal(UnlockOutcome.Throttled, throttled.Unlock);
        Assert.Equal(now.AddMinutes(1), throttled.Status.RetryAfterUtc);
        // While the wait runs, even the correct code is refused as RateLimited.
        Assert.Equal(UnlockOutcome.RateLimited, Unlock(host, RfcCode).Unlock);

        now = now.AddMinutes(1);
        Assert.Equal(UnlockOutcome.Unlocked, Unlock(host, RfcCode).Unlock);
    }

    [Fact]
    public void State_that_cannot_be_read_keeps_the_machine_marked_and_locked()
    {
        Directory.CreateDirectory(directory);
        // Four arbitrary bytes stand in for a state file that cannot be read. The expected answer
        // is a machine that is still managed and locked, with unlocking reported as NoService.
        File.WriteAllBytes(Path.Combine(directory, "state.dat"), [1, 2, 3, 4]);
        var status = Host().Handle(new ManagementRequest(1, "status"), session, "user", false).Status;
        Assert.True(status.Managed && status.Unavailable);
        Assert.True(status.IsLocked(RendarenPermission.Module("rendaren.boot")));
        Assert.Equal(UnlockOutcome.NoService, Unlock(Host(), RfcCode).Unlock);
    }

    [Fact]
    public void Issuer_data_is_kept_and_backed_up_under_its_password_only()
    {
        var path = Path.Combine(directory, "issuer.dat");
        // The saved issuer data must keep the certificate and the customer secrets. A backup
        // restores the signing key only with the same password and returns null for any other.
        ManagementIssuer.Save(path, issuer.Data with { Customers = [issuer.Customer] });
        var loaded = ManagementIssuer.Load(path);
        Assert.Equal(issuer.Data.Certificate, loaded.Certificate);
        Assert.Equal(issuer.Customer.IssuerSecret, loaded.Customers[0].IssuerSecret);

        var backup = ManagementIssuer.Backup(loaded, "backup password");
        Assert.Equal(issuer.Data.SigningKey, ManagementIssuer.Restore(backup, "backup password")!.SigningKey);
        Assert.Null(ManagementIssuer.Restore(backup, "another password"));
    }

    [Fact]
    public void Client_allows_everything_unmanaged_and_denies_locks_on_a_managed_machine()
    {
        // An unmarked machine must not contact the service at all: Exchange throws if called, and
        // every write and module is still allowed.
        ManagementClient.Marked = () => false;
        ManagementClient.Exchange = _ => throw new InvalidOperationException("An unmanaged machine asks no service.");
        Assert.False(ManagementClient.Status(forceRefresh: true).Managed);
        Assert.All(RendarenPermission.Writes.Append(RendarenPermission.Module("rendaren.usb")), permission => Assert.True(ManagementClient.IsAllowed(permission)));

        ManagementClient.Marked = () => true;
        // Worked example: only the module rendaren.usb is locked, and only writes matching "usb.*"
        // are free. So the usb module is denied and the boot module allowed, while the firmware
        // write is denied and the USB write allowed.
        ManagementClient.Exchange = _ => new ManagementResponse(new ManagementStatus { Managed = true, LockedModules = ["rendaren.usb"], FreeWrites = ["usb.*"] });
        ManagementClient.Status(forceRefresh: true);
        Assert.False(ManagementClient.IsAllowed(RendarenPermission.Module("rendaren.usb")));
        Assert.True(ManagementClient.IsAllowed(RendarenPermission.Module("rendaren.boot")));
        Assert.False(ManagementClient.IsAllowed(RendarenPermission.FirmwareWrite));
        Assert.True(ManagementClient.IsAllowed(RendarenPermission.UsbWrite));

        // When a marked machine cannot reach the service, the status is unavailable and even
        // modules that were allowed before are denied.
        ManagementClient.Exchange = _ => throw new IOException("No service.");
        Assert.True(ManagementClient.Status(forceRefresh: true).Unavailable);
        Assert.False(ManagementClient.IsAllowed(RendarenPermission.Module("rendaren.boot")));
    }

    [Fact]
    public void Client_announces_a_file_imported_or_released_through_the_service()
    {
        var host = Host();
        // Requests go straight to an in-process host as an administrator, so the client's import
        // path runs without a pipe.
        ManagementClient.Exchange = request => host.Handle(request, new(1, 100), "admin", true);
        var announced = 0;
        EventHandler count = (_, _) => announced++;
        // Changed is a static event, so the handler is removed in finally, keeping the counter
        // from leaking into other tests.
        ManagementClient.Changed += count;
        try
        {
            var (file, customer) = ManagementIssuer.NextFile(issuer.Data, issuer.Customer, now);
            Assert.Equal(ImportOutcome.Imported, ManagementClient.Import(file, issuer.Customer.ActivationPassword).Outcome);
            Assert.Equal(1, announced);
            Assert.Equal(ImportOutcome.Released, ManagementClient.Import(ManagementIssuer.NextFile(issuer.Data, customer, now, release: true).File, null).Outcome);
            Assert.Equal(2, announced);
        }
        finally { ManagementClient.Changed -= count; }
    }

    /// <summary>
    /// Decodes the base64 payload, raises unlockMinutes from 30 to 9999 and encodes it again under
    /// the same signature. The import must then report InvalidFile.
    /// </summary>
    static byte[] Tampered(byte[] file)
    {
        var envelope = JsonNode.Parse(file)!;
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"]!));
        envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("\"unlockMinutes\":30", "\"unlockMinutes\":9999")));
        return Encoding.UTF8.GetBytes(envelope.ToJsonString());
    }
}
