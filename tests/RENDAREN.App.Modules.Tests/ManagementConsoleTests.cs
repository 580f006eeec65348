using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RENDAREN.Cli;
using RENDAREN.Management;
using Xunit;

namespace RENDAREN.App.Modules.Tests;

public sealed class ManagementConsoleTests : IDisposable
{
    readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-console-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(directory, true);

    static Button Button(Control root, string text) => Ui.All<Button>(root).Single(button => button.Text == text);

    [Fact]
    public void Console_creates_the_issuer_key_but_adds_no_customer_without_a_certificate() => Ui.Run(() =>
    {
        string path = Path.Combine(directory, "issuer.dat");
        using var host = Ui.Host(new ManagementConsoleView(path));
        Button(host, Strings.ManagementConsole_CreateKey).PerformClick();

        IssuerData stored = ManagementIssuer.Load(path);
        Assert.NotEmpty(stored.SigningKey);
        Assert.Contains(Ui.All<Label>(host), label => label.Text == Strings.ManagementConsole_NoCertificate);
        Assert.False(Button(host, Strings.ManagementConsole_AddCustomer).Enabled);
    });

    [Fact]
    public void Console_does_not_save_over_a_store_it_cannot_read() => Ui.Run(() =>
    {
        string path = Path.Combine(directory, "issuer.dat");
        File.WriteAllText(path, "not an issuer store");
        var answers = new Answers();
        using var scope = RendarenExecution.Use(answers);
        using var host = Ui.Host(new ManagementConsoleView(path));
        Button(host, Strings.ManagementConsole_CreateKey).PerformClick();
        Assert.Equal("not an issuer store", File.ReadAllText(path));
        Assert.True(Button(host, Strings.ManagementConsole_Restore).Enabled);
    });

    [Fact]
    public void Console_refuses_a_certificate_whose_signature_is_too_short() => Ui.Run(() =>
    {
        string path = Path.Combine(directory, "issuer.dat"), file = Path.Combine(directory, "bad.cpscertificate");
        ManagementIssuer.Save(path, ManagementIssuer.WithNewSigningKey(new IssuerData()));
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            Schema = 1, KeyId = ManagementTrust.VendorKeys.Keys.First(), Algorithm = "RSA-PSS-SHA256", Payload = "e30=", Signature = "AAAA",
        }));
        var answers = new Answers();
        using var scope = RendarenExecution.Use(answers);
        using var host = Ui.Host(new ManagementConsoleView(path));
        FileDialogAnswer.Next(file, host);
        Button(host, Strings.ManagementConsole_ImportCertificate).PerformClick();
        Assert.Equal([Strings.ManagementConsole_CertificateRefused], answers.Told);
    });

    [Fact]
    public void Console_issues_the_selected_customer_a_management_file_that_verifies() => Ui.Run(() =>
    {
        // A vendor key made here signs the issuer's certificate; the product's own vendor keys are not touched.
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair vendor = generator.GenerateKeyPair();
        Dictionary<string, string> vendorKeys = new() { ["test-vendor"] = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(vendor.Public).GetDerEncoded()) };
        IssuerData data = ManagementIssuer.WithNewSigningKey(new IssuerData());
        data = ManagementIssuer.WithCertificate(data, Certificate(vendor, data.PublicKey), vendorKeys)!;
        IssuerCustomer customer = ManagementIssuer.NewCustomer("Customer");
        string path = Path.Combine(directory, "issuer.dat"), file = Path.Combine(directory, "customer.cpsmanaged");
        ManagementIssuer.Save(path, data with { Customers = [customer] });

        using var host = Ui.Host(new ManagementConsoleView(path));
        Ui.All<ListView>(host).Single().Items[0].Selected = true;
        FileDialogAnswer.Next(file, host);
        Button(host, Strings.ManagementConsole_Issue).PerformClick();

        Assert.Equal(ManagementFileError.None, ManagementFile.Verify(File.ReadAllBytes(file), vendorKeys, DateTimeOffset.UtcNow, out var verified));
        Assert.Equal((customer.Id, 1L), (verified!.Policy.CustomerId, verified.Policy.Generation));
        Assert.Equal(1, ManagementIssuer.Load(path).Customers[0].Generation);
    });

    [Fact]
    public void Keys_dialog_shows_each_role_secret_as_text_and_code() => Ui.Run(() =>
    {
        IssuerCustomer customer = ManagementIssuer.NewCustomer("Customer");
        using var dialog = new ManagementKeysDialog(customer, "Organisation");
        Assert.Contains(Ui.All<TextBox>(dialog), box => box.Text == Totp.Base32(customer.IssuerSecret));
        Ui.All<ComboBox>(dialog).Single().SelectedIndex = 1;
        Assert.Contains(Ui.All<TextBox>(dialog), box => box.Text == Totp.Base32(customer.AdministratorSecret));
        Assert.NotNull(Ui.All<PictureBox>(dialog).Single().Image);
    });

    static string Certificate(AsymmetricCipherKeyPair vendor, string managementKey)
    {
        byte[] claims = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1, LicenseId = "L-1", Product = "rendaren-management", LicensedTo = "Test Systemhaus",
            NotBeforeUtc = DateTimeOffset.FromUnixTimeSeconds(0), ExpiresAtUtc = (DateTimeOffset?)null,
            ManagementKey = managementKey, ManagementKind = "Systemhaus",
        });
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
        signer.Init(true, vendor.Private);
        signer.BlockUpdate(claims, 0, claims.Length);
        return JsonSerializer.Serialize(new
        {
            Schema = 1, KeyId = "test-vendor", Algorithm = "RSA-PSS-SHA256",
            Payload = Convert.ToBase64String(claims), Signature = Convert.ToBase64String(signer.GenerateSignature()),
        });
    }
}
