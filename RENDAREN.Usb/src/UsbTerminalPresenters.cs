using RENDAREN.UI.WinForms;
using System.Runtime.CompilerServices;
using TextForms;
using TextForms.Presenters;

namespace RENDAREN.Usb;

/// <summary>Registers the USB diagram's presenter with the shared Terminal.</summary>
/// <remarks>
/// The items are derived from the UsbDiagram's terminal roots: one line per node with its port and speed,
/// indented by depth.
/// </remarks>
public static class UsbTerminalPresenters
{
    /// <summary>Installs this package's presenter into the shared Terminal collection.</summary>
    public static void Register(PresenterCollection presenters)
    {
        presenters.Register<UsbDiagram>(() => new PortsPresenter());
    }

    sealed class PortsPresenter : RendarenItemsPresenter<UsbDiagram>
    {
        protected override IReadOnlyList<RendarenTerminalItem> Items(UsbDiagram control)
        {
            var items = new List<RendarenTerminalItem>();
            var seen = new HashSet<UsbNode>(ReferenceEqualityComparer.Instance);

            foreach (var root in control.TerminalRoots) Add(root, 0);
            return items;

            void Add(UsbNode node, int depth)
            {
                if (!seen.Add(node)) return;
                if (!control.TerminalShowFreePorts && node.Kind == UsbNodeKind.FreePort) return;

                var detail = string.Join(
                    " · ",
                    new[]
                    {
                        node.Port is { } port ? $"Port {port}" : null,
                        node.Speed != UsbSpeed.Unknown ? UsbFindings.SpeedText(node.Speed) : null,
                    }.Where(value => !string.IsNullOrEmpty(value)));
                items.Add(new RendarenTerminalItem(
                    node,
                    node.Name,
                    detail,
                    depth,
                    node.Port.HasValue));

                foreach (var child in node.Children) Add(child, depth + 1);
            }
        }

        protected override object? Selection(UsbDiagram control) => control.Selected;

        protected override void Select(UsbDiagram control, RendarenTerminalItem item)
            => control.SelectTerminalNode((UsbNode)item.Key);
    }
}
