/*
 * Serves as the COM service provider for a hosted shell view. QueryService hands out this object
 * as IControlPanelNavigation, or a NativePropertyBag chosen by the key SetNamespace last set, and
 * refuses all other requests. Navigate forwards to whatever delegate the host assigned. Dispose
 * frees the bags and makes later queries fail.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RENDAREN.Windows.Interop;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class BrowserSite : INativeServiceProvider, IControlPanelNavigation, IDisposable
{
  /// <summary>
  /// Keys ignore case, so the same braced GUID written in different letter case shares one bag.
  /// </summary>
  private readonly Dictionary<string, NativePropertyBag> bags = new(StringComparer.OrdinalIgnoreCase);
  internal Action<string> Trace;
  internal Func<string, int> Navigate;
  private string namespaceKey = "default";
  private bool disposed;

  /// <summary>
  /// Returns a failure HRESULT whenever no delegate is set, which includes every call after
  /// Dispose.
  /// </summary>
  int IControlPanelNavigation.Navigate(string address) => Navigate?.Invoke(address) ?? unchecked((int)0x80004004);
  internal void SetNamespace(string address)
  {
    // Example: an address holding two ::{guid} segments keys on the braced guid of the second one;
    // an address with none uses the whole address as the key.
    var matches = Regex.Matches(address, @"::(\{[0-9a-fA-F-]{36}\})");
    namespaceKey = matches.Count > 0 ? matches[^1].Groups[1].Value : address;
  }
  public int QueryService(in Guid service, in Guid iid, out IntPtr result)
  {
    Trace?.Invoke($"QueryService: {service:B} / {iid:B}");
    result = IntPtr.Zero;
    if (disposed)
    {
      return unchecked((int)0x80004002);
    }

    if (service == typeof(IControlPanelNavigation).GUID && iid == typeof(IControlPanelNavigation).GUID)
    {
      result = Marshal.GetComInterfaceForObject(this, typeof(IControlPanelNavigation));
      return 0;
    }

    if (service == new Guid("A4803EE4-5323-4751-B851-1BB2B7988A39") && iid == typeof(INativePropertyBag).GUID)
    {
      if (!bags.TryGetValue(namespaceKey, out var bag))
      {
        bag = new NativePropertyBag { Trace = Trace };
        bags.Add(namespaceKey, bag);
      }
      result = Marshal.GetComInterfaceForObject(bag, typeof(INativePropertyBag));
      return 0;
    }

    return unchecked((int)0x80004002);
  }
  public void Dispose()
  {
    if (disposed)
    {
      return;
    }

    disposed = true;
    Navigate = null;
    foreach (var bag in bags.Values)
    {
      bag.Dispose();
    }

    bags.Clear();
  }
}
