using System.Security.Cryptography;
using System.Text.Json;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>Where the agent is enrolled, and with what.</summary>
public sealed record AgentSettings(string Server, string? Fingerprint, string AgentId, AgentPolicy Policy);

/// <summary>
/// What the collector keeps between runs, in one directory: its settings, its signing key,
/// the tasks the device allows, the report queue and the task store. Outside Windows each
/// file is readable by its owner only; on Windows the key is sealed with DPAPI for the machine.
/// </summary>
public sealed class AgentState(string directory)
{
    public static string DefaultDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDAREN", "Collector")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "rendaren", "collector");

    public string Directory { get; } = directory;
    public string QueueDirectory => Path.Combine(Directory, "queue");
    public string TaskDirectory => Path.Combine(Directory, "tasks");
    string SettingsPath => Path.Combine(Directory, "settings.json");
    string KeyPath => Path.Combine(Directory, "agent.key");
    string AllowedPath => Path.Combine(Directory, "allowed.json");
    string SentPath => Path.Combine(Directory, "last-sent.json");

    public AgentSettings? Settings => Read<AgentSettings>(SettingsPath);

    public DateTimeOffset? LastSent
    {
        get => Read<DateTimeOffset?>(SentPath);
        set => Write(SentPath, JsonSerializer.SerializeToUtf8Bytes(value));
    }

    /// <summary>The task kinds an administrator of this device allows (e.g. winget-install).</summary>
    public IReadOnlySet<string> AllowedTasks => new ReadOnlyHashSet<string>(Read<string[]>(AllowedPath) ?? [], StringComparer.Ordinal);

    public void Allow(string kind, bool allowed)
    {
        var kinds = new HashSet<string>(AllowedTasks, StringComparer.Ordinal);
        if (allowed) kinds.Add(kind); else kinds.Remove(kind);
        Write(AllowedPath, JsonSerializer.SerializeToUtf8Bytes(kinds.Order(StringComparer.Ordinal).ToArray()));
    }

    /// <summary>Records an enrolment: the settings and the key the server now knows.</summary>
    public void Save(AgentSettings settings, ECDsa key)
    {
        var secret = key.ExportPkcs8PrivateKey();
        try { Write(KeyPath, OperatingSystem.IsWindows() ? ProtectedData.Protect(secret, null, DataProtectionScope.LocalMachine) : secret); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        Save(settings);
    }

    public void Save(AgentSettings settings) => Write(SettingsPath, JsonSerializer.SerializeToUtf8Bytes(settings, Ingest.Json));

    public void DeleteSettings()
    {
        File.Delete(SettingsPath);
        File.Delete(KeyPath);
    }

    /// <summary>The agent's signing key (ECDSA P-256).</summary>
    public ECDsa Key()
    {
        var stored = File.ReadAllBytes(KeyPath);
        var secret = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(stored, null, DataProtectionScope.LocalMachine) : stored;
        var key = BouncyECDsa.Create();
        try { key.ImportPkcs8PrivateKey(secret, out _); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        return key;
    }

    /// <summary>An exclusive lock on a file of the store, or null while another process holds it.</summary>
    public IDisposable? TakeLock(string name)
    {
        System.IO.Directory.CreateDirectory(Directory);
        try { return new FileStream(Path.Combine(Directory, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    static T? Read<T>(string path)
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Ingest.Json); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException or JsonException) { return default; }
    }

    /// <summary>Written through a temporary file, so a reader never sees half of it.</summary>
    internal static void Write(string path, byte[] content)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, content);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, overwrite: true);
    }
}
