using System.Net.Sockets;
using System.Numerics;

namespace RENDAREN.Network;

/// <summary>Find the computer end of the cable when more than one adapter is connected.</summary>
public static class LinkAdapters
{
    public static NetworkAdapterInfo? AdapterOf(LinkNeighbor neighbor, IReadOnlyList<NetworkAdapterInfo> adapters)
    {
        // ports that are connected and wired
        var wired = adapters.Where(a => a.Connected && a.IsWired).ToArray();

        var hint = neighbor.InterfaceHint;
        if (!string.IsNullOrEmpty(hint))
        {
            var named = wired.Where(a =>
                (a.Description.Length > 0 && hint.Contains(a.Description, StringComparison.OrdinalIgnoreCase)) ||
                hint.Contains(a.Name, StringComparison.OrdinalIgnoreCase) ||
                (a.Id.Trim('{', '}').Length > 0 && hint.Contains(a.Id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))).ToArray();
            if (named.Length == 1) return named[0];
        }

        // one cabled port is the answer; none or more than one is ambiguous
        return wired.Length == 1 ? wired[0] : null;
    }
}
