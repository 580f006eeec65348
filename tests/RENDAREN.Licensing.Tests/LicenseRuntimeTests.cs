/*
 * Each case writes an optional distribution.json and an optional installed licence into a private
 * temporary tree, then runs LicenseRuntime inside a new AppDomain pointed at that tree. Run
 * prepares the files and the process environment, and Probe executes in the child domain and
 * stores a row of strings there. The test then compares that row with what the distribution mode
 * should give.
 */
using System.Globalization;
using RENDAREN.Licensing;
using Xunit;

namespace RENDAREN.Licensing.Tests;

// LicenseRuntime loads distribution.json (from AppContext.BaseDirectory) and the licence once per
// AppDomain, so each case runs in a fresh AppDomain whose base directory is a temporary folder.
public sealed class LicenseRuntimeTests : IDisposable
{
    const string Required = """{ "licensing": { "mode": "required", "audience": "RENDAREN" } }""";
    /// <summary>
    /// xUnit creates a new instance for each test, so every case gets its own root, which Dispose
    /// removes again.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "rendaren-license-" + Guid.NewGuid().ToString("N"));
    readonly string licenseFile;

    public LicenseRuntimeTests()
    {
        Directory.CreateDirectory(root);
        licenseFile = Path.Combine(root, "customer.cpslicense");
        // The same file serves as the installed licence and as the import source; with the
        // signature "AAAA" the required-mode cases expect it to be reported Invalid and refused on
        // import.
        File.WriteAllText(licenseFile, """{ "payload": "{\"product\":\"RENDAREN\",\"capabilities\":[\"*\"]}", "signature": "AAAA" }""");
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void PersonalDistributionStartsWithEveryCapability()
    {
        var result = Run(null, installLicense: false);
        Assert.Equal(["personal", "True", "True", "NotRequired", "True"], result.Take(5));
    }

    [Fact]
    public void RequiredDistributionWithoutLicenseIsBlocked()
    {
        var result = Run(Required, installLicense: false);
        Assert.Equal(["required", "False", "False", "Missing", "False"], result.Take(5));
        Assert.Contains("requires a valid beta license", result[5]);
    }

    [Fact]
    public void RequiredDistributionWithUnverifiableLicenseIsBlockedAndImportRefused()
    {
        var result = Run(Required, installLicense: true);
        Assert.Equal(["required", "False", "False", "Invalid", "False"], result.Take(5));
        Assert.Contains("requires a valid beta license", result[5]);
        Assert.Equal("False", result[6]);
        Assert.Contains("could not be verified", result[7]);
    }

    string[] Run(string? distribution, bool installLicense)
    {
        var baseDirectory = Path.Combine(root, "app") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(baseDirectory);
        // When no distribution.json is written, the runtime reports mode "personal", as the first
        // case asserts.
        if (distribution is not null) File.WriteAllText(Path.Combine(baseDirectory, "distribution.json"), distribution);
        var data = Path.Combine(root, "data");
        if (installLicense)
        {
            Directory.CreateDirectory(Path.Combine(data, "RENDAREN"));
            // XDG_DATA_HOME points at data, so this copy is the installed licence; without it the
            // status is Missing rather than Invalid.
            File.Copy(licenseFile, Path.Combine(data, "RENDAREN", "license.cpslicense"));
        }
        // Environment variables belong to the process, so the child domain sees the value set
        // here; the previous value is restored in finally so later tests are not affected.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var domain = AppDomain.CreateDomain("license", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            domain.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            domain.SetData("import", licenseFile);
            domain.DoCallBack(Probe);
            // Only serializable data crosses the domain boundary, so the probe hands back a string
            // array under a name rather than live objects.
            return (string[])domain.GetData("result");
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Static and without captured state so DoCallBack can run it in the other domain. The row
    /// holds, in order: mode, startup allowed, component allowed, status, the firmware.write
    /// capability, the blocked message, import success and the import error (empty when null).
    /// </summary>
    static void Probe()
    {
        // The invariant UI culture keeps messages in the text that the Contains checks look for.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        var domain = AppDomain.CurrentDomain;
        var access = LicenseRuntime.CheckCurrentComponent();
        var import = LicenseRuntime.ImportLicense((string)domain.GetData("import"));
        domain.SetData("result", new[]
        {
            LicenseRuntime.Mode, LicenseRuntime.StartupAllowed.ToString(), access.Allowed.ToString(), access.Status.ToString(),
            LicenseRuntime.HasCapability("firmware.write").ToString(), LicenseRuntime.BlockedMessage("Firmware"),
            import.Success.ToString(), import.Error ?? ""
        });
    }
}
