using System.Text.Json;

namespace RENDAREN.App.Hosting;

internal sealed partial class ServerManagerSession
{
    // One JSON line to the host's stdin; a host that has gone is noticed by Read and the exit watcher.
    internal void Send(object message)
    {
        lock (writeLock)
        {
            try { Process?.StandardInput.WriteLine(JsonSerializer.Serialize(message)); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
        }
    }
}
