/*
 * Gathers what can be seen of firmware settings besides HII: OEM WMI classes, OEM configuration
 * tools installed under the Program Files folders, whether the UEFI runtime privilege can be
 * enabled, and Redfish or AMT endpoints listed in a JSON configuration file. CaptureAsync runs
 * these probes in turn and packs them into a FirmwareSourceSnapshot. SettingSources then turns the
 * available WMI classes and the fetched Redfish BIOS documents into setting sources that report
 * their entries as host information. OemProviderInventoryReport summarizes a set of WMI interfaces
 * separately from the snapshot.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Core.Sources;

public enum FirmwareToolKind { DellCommandConfigure, LenovoThinkBiosConfig, HpBiosConfigUtility }

public sealed record FirmwareTool(string Path, FirmwareToolKind Kind);

public sealed record FirmwareToolObservation(FirmwareTool Tool, string Detail, string Output);

public sealed record FirmwarePlatformObservation(string Source, string Detail, string Output);

public sealed record FirmwareManagementObservation(string Protocol, string Endpoint, string Detail, IReadOnlyList<JsonElement> Documents);

/// <summary>
/// RENDAREN_FIRMWARE_MANAGEMENT_CONFIG names a JSON file: {"redfish": [{"endpoint", "user"?, "passwordEnvironment"?}], "amt": [{"endpoint"}]}.
/// Endpoints are only contacted when listed there.
/// </summary>
public sealed record FirmwareManagementConfig(IReadOnlyList<FirmwareManagementEndpoint> Redfish, IReadOnlyList<FirmwareManagementEndpoint> Amt)
{
    public const string EnvironmentVariable = "RENDAREN_FIRMWARE_MANAGEMENT_CONFIG";

    public static FirmwareManagementConfig Load(string? path = null)
    {
        path ??= Environment.GetEnvironmentVariable(EnvironmentVariable);
        // A blank path or a missing file gives an empty configuration, so no endpoint is
        // contacted.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new([], []);
        // Case-insensitive binding lets lower-case JSON keys such as "redfish" and "endpoint" fill
        // the record's properties. A JSON null document or an absent list comes back as null, and
        // the next line turns that into an empty list.
        var config = JsonSerializer.Deserialize<FirmwareManagementConfig>(File.ReadAllText(path!), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return new(config?.Redfish ?? [], config?.Amt ?? []);
    }
}

public sealed record FirmwareManagementEndpoint(string Endpoint, string? User = null, string? PasswordEnvironment = null);

/// <summary>What can be seen about firmware settings beside HII: OEM WMI classes, installed OEM tools, platform interfaces, management endpoints.</summary>
public sealed record FirmwareSourceSnapshot(IReadOnlyList<OemWmiInterface> Wmi, IReadOnlyList<FirmwareToolObservation> Tools,
    IReadOnlyList<FirmwarePlatformObservation> Platform, IReadOnlyList<FirmwareManagementObservation> Management)
{
    /// <summary>
    /// Only WMI classes that answered and management observations that carry documents become
    /// sources, so AMT entries, which never have documents, are left out. From each Redfish
    /// document only an object-valued "Attributes" member is read, and each of its properties
    /// becomes a setting with no choices, its value taken as JSON text.
    /// </summary>
    public IEnumerable<IFirmwareSettingSource> SettingSources() =>
        Wmi.Where(x => x.Available).Select(x => (IFirmwareSettingSource)new NameValueSettingSource($"{x.Vendor} WMI {x.ClassName}",
                [.. x.Settings.Select(s => (s.Name, s.Value, s.Choices))]))
            .Concat(Management.Where(x => x.Documents.Count > 0).Select(x => new NameValueSettingSource($"{x.Protocol} {x.Endpoint}",
                [.. x.Documents.Where(d => d.ValueKind == JsonValueKind.Object && d.TryGetProperty("Attributes", out var a) && a.ValueKind == JsonValueKind.Object)
                    .SelectMany(d => d.GetProperty("Attributes").EnumerateObject()).Select(p => (p.Name, p.Value.ToString(), (IReadOnlyList<string>)[]))])));

    /// <summary>
    /// Adapts a fixed list of name, value and choices triples to IFirmwareSettingSource, using the
    /// source name as the label on every setting.
    /// </summary>
    private sealed class NameValueSettingSource(string name, IReadOnlyList<(string Name, string Value, IReadOnlyList<string> Choices)> settings) : IFirmwareSettingSource
    {
        public string Name => name;

        /// <summary>
        /// Each setting gets the id "source:{source}:{setting}". Its description is the source
        /// name, or the source name with its choices appended, so "Lenovo WMI Lenovo_BiosSetting"
        /// with choices Disable and Enable reads "Lenovo WMI Lenovo_BiosSetting; choices: Disable,
        /// Enable".
        /// </summary>
        public IReadOnlyList<EffectiveSetting> ReadSettings() => [.. settings.Select(x => EffectiveSettingFactory.HostInformation(
            $"source:{name}:{x.Name}", x.Name, x.Value, x.Choices.Count == 0 ? name : $"{name}; choices: {string.Join(", ", x.Choices)}",
            SettingReadMethod.ProviderMethod))];
    }
}

public static class FirmwareSourceDiscovery
{
    /// <summary>
    /// Paths are relative to each Program Files root; only whether the file exists is checked.
    /// </summary>
    private static readonly (string Path, FirmwareToolKind Kind)[] KnownTools =
    [
        (@"Dell\Command Configure\X86_64\cctk.exe", FirmwareToolKind.DellCommandConfigure),
        (@"Lenovo\ThinkBiosConfig\ThinkBiosConfig.hta", FirmwareToolKind.LenovoThinkBiosConfig),
        (@"HP\BIOS Configuration Utility\BiosConfigUtility64.exe", FirmwareToolKind.HpBiosConfigUtility),
    ];

    /// <summary>
    /// Blocks the caller until the asynchronous capture completes.
    /// </summary>
    public static FirmwareSourceSnapshot Capture() => CaptureAsync().GetAwaiter().GetResult();

    public static async Task<FirmwareSourceSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        // The WMI query runs synchronously for all vendors before any other probe.
        var wmi = OemWmiDiscovery.Discover(null, cancellationToken);
        var tools = new List<FirmwareToolObservation>();
        var platform = new List<FirmwarePlatformObservation>();
        if (OperatingSystem.IsWindows())
        {
            // GetFolderPath returns an empty string for a folder that does not exist, so such
            // roots are dropped. Distinct keeps a tool from being reported twice when both special
            // folders resolve to the same path.
            var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }.Select(Environment.GetFolderPath)
                .Where(x => x.Length > 0).Distinct();
            // Every root is combined with every known tool, and only the combinations that exist
            // on disk are recorded, with an empty output.
            tools.AddRange(roots.SelectMany(root => KnownTools.Select(x => (Path: Path.Combine(root, x.Path), x.Kind))).Where(x => File.Exists(x.Path))
                .Select(x => new FirmwareToolObservation(new FirmwareTool(x.Path, x.Kind), "installed", "")));
            // The privilege result becomes the single platform observation; on failure its native
            // error code and description go into the detail.
            var privilege = WindowsUefiRuntime.EnableSystemEnvironmentPrivilege();
            platform.Add(new FirmwarePlatformObservation("UEFI runtime", privilege.Enabled ? "SeSystemEnvironmentPrivilege enabled"
                : $"not available (error {privilege.NativeError}: {WindowsUefiRuntime.DescribeError(privilege.NativeError)})", ""));
        }
        var config = FirmwareManagementConfig.Load();
        var management = new List<FirmwareManagementObservation>();
        // Endpoints are read one after another. A failing endpoint yields an observation with an
        // empty document list rather than an exception.
        foreach (var endpoint in config.Redfish) management.Add(await ReadRedfishAsync(endpoint, cancellationToken).ConfigureAwait(false));
        // AMT endpoints are only recorded as configured; nothing is fetched from them.
        management.AddRange(config.Amt.Select(x => new FirmwareManagementObservation("AMT", x.Endpoint, "configured; AMT BIOS settings are not read", [])));
        return new FirmwareSourceSnapshot(wmi, tools, platform, management);
    }

    /// <summary>GET /redfish/v1/Systems, then each system's Bios resource (its Attributes are the settings).</summary>
    private static async Task<FirmwareManagementObservation> ReadRedfishAsync(FirmwareManagementEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            // The client is disposed when the method returns, and each request is limited to 20
            // seconds. A malformed endpoint URI throws UriFormatException, which the catch filter
            // below does not include.
            using var client = new HttpClient { BaseAddress = new Uri(endpoint.Endpoint), Timeout = TimeSpan.FromSeconds(20) };
            // Basic authentication is sent only when a user is configured. The password comes from
            // the named environment variable, and it is empty when no variable is named or the
            // variable is unset.
            if (endpoint.User is not null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    $"{endpoint.User}:{(endpoint.PasswordEnvironment is null ? "" : Environment.GetEnvironmentVariable(endpoint.PasswordEnvironment))}")));
            // Fetches a path relative to the endpoint and parses its body as JSON. A non-success
            // status throws HttpRequestException, which ends up in the catch below.
            async Task<JsonElement> Get(string path)
            {
                using var response = await client.GetAsync(path, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Clone copies the root element out of the document, since the element would no
                // longer be usable once the using declaration disposes the document.
                return document.RootElement.Clone();
            }
            var systems = await Get("/redfish/v1/Systems").ConfigureAwait(false);
            var documents = new List<JsonElement>();
            // Each member's "@odata.id" plus "/Bios" is fetched, so "/redfish/v1/Systems/1"
            // becomes "/redfish/v1/Systems/1/Bios". A missing property throws
            // KeyNotFoundException, and a non-string id throws InvalidOperationException, both
            // caught below.
            foreach (var member in systems.GetProperty("Members").EnumerateArray())
                documents.Add(await Get(member.GetProperty("@odata.id").GetString() + "/Bios").ConfigureAwait(false));
            return new FirmwareManagementObservation("Redfish", endpoint.Endpoint, $"{documents.Count} BIOS resources", documents);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // The exception message becomes the detail, and no documents are kept even if some
            // systems had already been read.
            return new FirmwareManagementObservation("Redfish", endpoint.Endpoint, "not available: " + ex.Message, []);
        }
    }
}

/// <summary>System identity and the OEM WMI classes with their setting counts.</summary>
public sealed record OemProviderInventoryReport(FirmwareSystemSnapshot System, OemProviderInventorySummary Summary, IReadOnlyList<OemWmiInterface> Interfaces)
{
    public static OemProviderInventoryReport Build(FirmwareSystemSnapshot system, IEnumerable<OemWmiInterface> interfaces)
    {
        // Materializing the sequence lets the four counts below read it without enumerating the
        // source again.
        var list = interfaces.ToArray();
        // Settings are summed over available interfaces only, and vendors are distinct among
        // available ones. Dell available with 40 settings and Lenovo unavailable gives 2
        // interfaces, 1 available, 40 settings and vendors ["Dell"].
        return new(system, new OemProviderInventorySummary(list.Length, list.Count(x => x.Available), list.Where(x => x.Available).Sum(x => x.Settings.Count),
            [.. list.Where(x => x.Available).Select(x => x.Vendor).Distinct()]), list);
    }
}

public sealed record OemProviderInventorySummary(int Interfaces, int Available, int Settings, IReadOnlyList<string> Vendors);
