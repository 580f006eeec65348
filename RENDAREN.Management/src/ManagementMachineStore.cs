using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RENDAREN.Management;

/// <summary>The machine's management state: one file under the common application data folder,
/// protected with DPAPI for the machine, so a copy taken to another machine reads as nothing.
/// The file's presence marks the machine as managed, even when it cannot be read.</summary>
public sealed class ManagementMachineStore(string? directory = null) : IManagementStore
{
    static readonly byte[] Entropy = "RENDAREN.Management.State.1"u8.ToArray();

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDAREN", "Management");

    readonly string directory = directory ?? DefaultDirectory;

    string StatePath => Path.Combine(directory, "state.dat");

    public bool Marked => File.Exists(StatePath);

    /// <summary>Whether this machine is managed: asked by every program before it asks the service.</summary>
    public static bool IsMarked() => new ManagementMachineStore().Marked;

    public ManagementState Load()
    {
        if (!Marked) return null;
        var json = ProtectedData.Unprotect(File.ReadAllBytes(StatePath), Entropy, DataProtectionScope.LocalMachine);
        try { return JsonSerializer.Deserialize<ManagementState>(json, ManagementProtocol.Json); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public void Save(ManagementState state)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(state, ManagementProtocol.Json);
        byte[] blob;
        try { blob = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine); }
        finally { CryptographicOperations.ZeroMemory(json); }
        Directory.CreateDirectory(directory);
        var temporary = StatePath + ".tmp";
        File.WriteAllBytes(temporary, blob);
        File.Move(temporary, StatePath, true);
    }

    public void Clear() => File.Delete(StatePath);

    /// <summary>The engine's audit sink: one JSON line per entry beside the state.</summary>
    public void Audit(ManagementAuditEntry entry)
    {
        Directory.CreateDirectory(directory);
        File.AppendAllText(Path.Combine(directory, "audit.log"), JsonSerializer.Serialize(entry, ManagementProtocol.Json) + Environment.NewLine);
    }
}
