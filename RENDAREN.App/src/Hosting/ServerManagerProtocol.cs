using System.Text.Json;

namespace RENDAREN.App.Hosting;

/// <summary>One JSON line of the Server Manager / IIS host (RENDAREN.ServerManager.Host): <c>{"State":…,"Handle":…,"Text":…}</c>.</summary>
internal sealed record WindowsServerManagerMessage(string State, long Handle, string? Text);

internal static class ServerManagerProtocol
{
    internal static WindowsServerManagerMessage Parse(string line) =>
        JsonSerializer.Deserialize<WindowsServerManagerMessage>(line) is { State: not null } message
            ? message : throw new JsonException("The host sent a line without a state.");
}
