// .NET 5+ members that Polyfill lacks and that the code of the first commit calls (net48 build).
// Add a member only when a line of the project's own code calls it.
using System.Diagnostics;

internal static class RendarenNetCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(System.IO.Pipes.PipeOptions)
    {
        // net48 has no such option (its pipes are not limited to the current user); the flag adds nothing there.
        public static System.IO.Pipes.PipeOptions CurrentUserOnly => System.IO.Pipes.PipeOptions.None;
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith("/", StringComparison.Ordinal)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
    }

    extension(System.Numerics.BitOperations)
    {
        public static int PopCount(ulong value) { int count = 0; for (; value != 0; value &= value - 1) count++; return count; }
        public static int PopCount(uint value) => PopCount((ulong)value);
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(nint value)
    {
        public long ToInt64() => value;
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(ProcessStartInfo info)
    {
        // net48 writes a child's stdin in Console.InputEncoding, which the child reads it in; the setting adds nothing there.
        public System.Text.Encoding? StandardInputEncoding { get => null; set { } }
    }

#if FeatureMemory
    extension(Interlocked)
    {
        public static ulong Exchange(ref ulong location, ulong value) =>
            (ulong)Interlocked.Exchange(ref System.Runtime.CompilerServices.Unsafe.As<ulong, long>(ref location), (long)value);
    }
#endif

#if FeatureMemory
    extension(Guid guid)
    {
        public bool TryWriteBytes(Span<byte> destination, bool bigEndian, out int bytesWritten)
        {
            bytesWritten = 0;
            if (destination.Length < 16) return false;
            guid.ToByteArray().CopyTo(destination);
            if (bigEndian) { destination[..4].Reverse(); destination.Slice(4, 2).Reverse(); destination.Slice(6, 2).Reverse(); }
            bytesWritten = 16;
            return true;
        }
    }
#endif

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath) =>
            Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));
    }

    public static System.Reflection.MethodInfo? GetMethod(this Type type, string name, System.Reflection.BindingFlags bindingAttr, Type[] types) =>
        type.GetMethod(name, bindingAttr, null, types, null);

    public static void AddOrUpdate<TKey, TValue>(this System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value)
        where TKey : class where TValue : class?
    {
        table.Remove(key);
        table.Add(key, value);
    }

    public static bool TryAdd<TKey, TValue>(this System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value)
        where TKey : class where TValue : class?
    {
        if (table.TryGetValue(key, out _)) return false;
        table.Add(key, value);
        return true;
    }

    // net48 and Mono keep ConditionalWeakTable.Clear non-public.
    public static void Clear<TKey, TValue>(this System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue> table)
        where TKey : class where TValue : class? =>
        typeof(System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue>)
            .GetMethod("Clear", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(table, null);

    public static bool Wait(this Task task, TimeSpan timeout, CancellationToken cancellationToken) =>
        task.Wait((int)timeout.TotalMilliseconds, cancellationToken);

    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal) return text.Replace(oldValue, newValue);
        var builder = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            builder.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return builder.Append(text, start, text.Length - start).ToString();
    }

    extension(System.Net.Dns)
    {
        public static Task<System.Net.IPAddress[]> GetHostAddressesAsync(string host, CancellationToken token) =>
            System.Net.Dns.GetHostAddressesAsync(host).WaitAsync(token);

        public static async Task<System.Net.IPAddress[]> GetHostAddressesAsync(string host, System.Net.Sockets.AddressFamily family, CancellationToken token) =>
            [.. (await System.Net.Dns.GetHostAddressesAsync(host).WaitAsync(token)).Where(a => a.AddressFamily == family)];

        public static Task<System.Net.IPHostEntry> GetHostEntryAsync(string host, CancellationToken token) =>
            System.Net.Dns.GetHostEntryAsync(host).WaitAsync(token);
    }

    public static async Task<System.Net.NetworkInformation.PingReply> SendPingAsync(this System.Net.NetworkInformation.Ping ping,
        System.Net.IPAddress address, TimeSpan timeout, byte[] buffer, System.Net.NetworkInformation.PingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        using var registration = cancellationToken.Register(ping.SendAsyncCancel);
        return await ping.SendPingAsync(address, (int)timeout.TotalMilliseconds, buffer, options);
    }

    /// <summary>Tries each address in turn; cancellation closes the socket.</summary>
    public static async Task ConnectAsync(this System.Net.Sockets.Socket socket, System.Net.IPAddress[] addresses, int port, CancellationToken token)
    {
        using var registration = token.Register(socket.Dispose);
        try
        {
            await System.Net.Sockets.SocketTaskExtensions.ConnectAsync(socket, addresses, port);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException(token);
        }
    }

    // .NET 6's symbolic-link target, read with readlink(2); the callers read Linux's /sys (null on Windows).
    extension(FileSystemInfo info)
    {
        public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget)
        {
            if (OperatingSystem.IsWindows()) return null;
            string? target = null;
            for (var path = info.FullName; ;)
            {
                var buffer = new byte[4096];
                var length = (int)readlink(path, buffer, buffer.Length);
                if (length <= 0) break;
                path = target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, System.Text.Encoding.UTF8.GetString(buffer, 0, length)));
                if (!returnFinalTarget) break;
            }
            return target is null ? null : Directory.Exists(target) ? new DirectoryInfo(target) : new FileInfo(target);
        }
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern nint readlink(string path, byte[] buffer, nint size);
}

/// <summary>.NET 5's comparer by object identity (internal on net48).</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>, System.Collections.IEqualityComparer
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj!);
}

/// <summary>.NET 6's PriorityQueue (the members the code calls): a binary min-heap.</summary>
internal sealed class PriorityQueue<TElement, TPriority>
{
    private readonly List<(TElement Element, TPriority Priority)> heap = [];
    private readonly IComparer<TPriority> comparer = Comparer<TPriority>.Default;
    public int Count => heap.Count;

    public void Enqueue(TElement element, TPriority priority)
    {
        heap.Add((element, priority));
        for (int i = heap.Count - 1, parent; i > 0 && comparer.Compare(heap[i].Priority, heap[parent = (i - 1) / 2].Priority) < 0; i = parent)
            (heap[i], heap[parent]) = (heap[parent], heap[i]);
    }

    public bool TryDequeue(out TElement element, out TPriority priority)
    {
        if (heap.Count == 0) { element = default!; priority = default!; return false; }
        (element, priority) = heap[0];
        heap[0] = heap[^1];
        heap.RemoveAt(heap.Count - 1);
        for (int i = 0, least; ; i = least)
        {
            least = i;
            foreach (var child in new[] { 2 * i + 1, 2 * i + 2 })
                if (child < heap.Count && comparer.Compare(heap[child].Priority, heap[least].Priority) < 0) least = child;
            if (least == i) return true;
            (heap[i], heap[least]) = (heap[least], heap[i]);
        }
    }
}

/// <summary>.NET Core's float maths (System.MathF is internal on net48); the members the code calls.</summary>
internal static class MathF
{
    public static float Round(float value) => (float)Math.Round(value);
    public static float Round(float value, MidpointRounding mode) => (float)Math.Round(value, mode);
    public static float Floor(float value) => (float)Math.Floor(value);
}

/// <summary>.NET Core's Process.WaitForExit(TimeSpan).</summary>
internal static class RendarenNetCompatGuidProcess
{
    public static bool WaitForExit(this Process process, TimeSpan timeout) => process.WaitForExit((int)timeout.TotalMilliseconds);
}

namespace System.Text.RegularExpressions
{
    // .NET 7's source-generator attribute; on net48 each [GeneratedRegex] partial method has its body beside the class.
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}
