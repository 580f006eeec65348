/*
 * Captures, saves and reloads a portable snapshot of the USB tree with system metadata. Capture
 * pairs a UsbSnapshot with the machine name, the BIOS manufacturer and model from the registry,
 * and the Windows version. Save writes indented JSON with enums as strings. Load checks the raw
 * JSON shape, deserializes with the same options and validates the tree recursively. It then runs
 * Restore on each root controller, followed by UsbTopology.Analyze and UsbHistoryEntry.Map. Parse
 * and validation failures surface as InvalidDataException.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.UI.WinForms;
using Microsoft.Win32;

namespace RENDAREN.Usb;

/// <summary>Istantanea portabile della mappa USB.</summary>
/// <param name="Captured">Ora locale della cattura.</param>
/// <param name="Computer">Nome del computer.</param>
/// <param name="Manufacturer">Produttore del sistema.</param>
/// <param name="Model">Modello del sistema.</param>
/// <param name="Windows">Versione Windows.</param>
/// <param name="TunnelHosts">Host di tunnel rilevati nello stesso momento.</param>
/// <param name="Controllers">Controller USB radice.</param>
public sealed record UsbDiagnostics(
    DateTime Captured,
    string Computer,
    string? Manufacturer,
    string? Model,
    string Windows,
    IReadOnlyList<UsbTunnelHost> TunnelHosts,
    IReadOnlyList<UsbNode> Controllers)
{
    public const string Extension = ".cpsusb";
    /// <summary>
    /// Shared by Save and Load so both agree on string enums; a null History or ThunderboltRelated
    /// is left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Formato logico del file, distinto dall'estensione fisica.</summary>
    public string Format => "RENDAREN.Usb";

    /// <summary>Versione del formato di persistenza.</summary>
    public int FormatVersion => 1;

    /// <summary>Cronologia delle istantanee associata ai nodi.</summary>
    public IReadOnlyList<UsbHistoryEntry>? History { get; init; }

    /// <summary>Dispositivi Thunderbolt/USB4 correlati rilevati alla cattura.</summary>
    public IReadOnlyList<string>? ThunderboltRelated { get; init; }

    /// <summary>Vista del contenuto come istantanea della topologia.</summary>
    [JsonIgnore]
    public UsbSnapshot Snapshot => new(Controllers, TunnelHosts){ History = History ?? Array.Empty<UsbHistoryEntry>() };

    /// <summary>Cattura l'albero corrente e le metadata di sistema.</summary>
    public static UsbDiagnostics Capture(UsbSnapshot snapshot) => new(
        DateTime.Now,
        Environment.MachineName,
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null) as string,
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string,
        $"{Environment.OSVersion.VersionString} ({Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null)})",
        snapshot.TunnelHosts,
        snapshot.Controllers)
    {
        ThunderboltRelated = UsbTopology.ThunderboltRelated(),
        History = snapshot.History,
    };

    /// <summary>Salva in UTF-8 con formato e versione del file.</summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Options));

    /// <summary>Carica e valida un file di diagnostica.</summary>
    public static UsbDiagnostics Load(string path)
    {
        var text = DiagnosticFiles.ReadJson(path, "RENDAREN.Usb");
        UsbDiagnostics value;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Controllers and TunnelHosts must be arrays. Format and FormatVersion may be absent,
            // but if present must be the string RENDAREN.Usb and the integer 1. Save writes both
            // read-only properties, so its own files pass.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Controllers", out var controllers) ||
                controllers.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("TunnelHosts", out var hosts) ||
                hosts.ValueKind != JsonValueKind.Array ||
                (root.TryGetProperty("Format", out var format) && (format.ValueKind != JsonValueKind.String || format.GetString() != "RENDAREN.Usb")) ||
                (root.TryGetProperty("FormatVersion", out var version) && (!version.TryGetInt32(out var versionNumber) || versionNumber != 1)))
            {
                throw new InvalidDataException(Strings.Diagnostics_Invalid);
            }

            // A JSON null document deserializes to null and is rejected here.
            value = JsonSerializer.Deserialize<UsbDiagnostics>(text, Options) ?? throw new InvalidDataException(Strings.Diagnostics_Invalid);
            Validate(value);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            // Only JSON, conversion and format errors are wrapped; an InvalidDataException thrown
            // inside the try passes through as it is.
            throw new InvalidDataException(Strings.Diagnostics_Invalid, error);
        }

        // Runs only after validation, so Restore, Analyze and Map see no null nodes or undefined
        // enum values; their own exceptions are not wrapped.
        foreach (var controller in value.Controllers)
        {
            controller.Restore(null);
        }

        UsbTopology.Analyze(value.Controllers, value.TunnelHosts);
        UsbHistoryEntry.Map(value.Controllers, value.History ?? Array.Empty<UsbHistoryEntry>());
        return value;
    }

    /// <summary>Rifiuta JSON ben formato ma semanticamente impossibili.</summary>
    public static void Validate(UsbDiagnostics diagnostics)
    {
        // Deserialization does not enforce non-nullable reference types, so missing required
        // members, null tunnel hosts or null history entries arrive as null and are rejected here;
        // a null History list itself is allowed.
        if (diagnostics.Controllers is null || diagnostics.TunnelHosts is null || diagnostics.Computer is null || diagnostics.Windows is null ||
            diagnostics.TunnelHosts.Any(static host => host is null) ||
            diagnostics.History?.Any(static entry => entry is null) == true)
        {
            throw new InvalidDataException(Strings.Diagnostics_Invalid);
        }

        foreach (var controller in diagnostics.Controllers)
        {
            // Every root must be a controller node; nested nodes only need a defined kind.
            if (controller is null || controller.Kind != UsbNodeKind.Controller)
            {
                throw new InvalidDataException(Strings.Diagnostics_Invalid);
            }

            CheckNode(controller, 0);
        }
    }

    private static void CheckNode(UsbNode node, int depth)
    {
        // Depth above 60 is rejected, so a tree may have 61 levels, which also bounds the
        // recursion. Enum.IsDefined rejects numeric enum values without a name, and a PortCount
        // outside 0–255 is rejected.
        if (node is null || depth > 60 || node.Name is null ||
            !Enum.IsDefined(node.Kind) || !Enum.IsDefined(node.Speed) ||
            node.PortCount is < 0 or > 255)
        {
            throw new InvalidDataException(Strings.Diagnostics_Invalid);
        }

        // Children are checked by the recursive call, which also rejects a null child.
        foreach (var child in node.Children)
        {
            CheckNode(child, depth + 1);
        }
    }
}
