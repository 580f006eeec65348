using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms.Cef;

/// <summary>
/// Replaces CEF's native page menu with a <see cref="ContextMenuStrip"/> in the application's theme.
/// The native menu is drawn by the desktop, outside every style the window carries.
/// </summary>
internal sealed class RendarenBrowserMenuHandler : ContextMenuHandler
{
    private readonly Control host;
    private readonly Func<ThemePalette> palette;

    public RendarenBrowserMenuHandler(Control host, Func<ThemePalette> palette)
    {
        this.host = host;
        this.palette = palette;
    }

    protected override bool RunContextMenu(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
    {
        var entries = Arrange(Read(model));
        var at = new Point(parameters.XCoord, parameters.YCoord);

        if (entries.Count == 0 || !RendarenBrowser.OnUiThread(host, () => Show(entries, at, callback)))
        {
            callback.Cancel();
            callback.Dispose();
        }
        return true;
    }

    /// <summary>Copies what we keep out of the CEF model, which is only valid during the call.</summary>
    private static IEnumerable<Entry> Read(IMenuModel model)
    {
        for (var i = 0; i < model.Count; i++)
        {
            var type = model.GetTypeAt(i);
            var hidden = !model.IsVisibleAt(i)
                || type is MenuItemType.None or MenuItemType.SubMenu;

            if (!hidden)
            {
                yield return new Entry(
                    model.GetCommandIdAt(i),
                    model.GetLabelAt(i),
                    type == MenuItemType.Separator,
                    model.IsEnabledAt(i),
                    model.IsCheckedAt(i));
            }
        }
    }

    /// <summary>Removes print and view-source, and separators that would lead, repeat or trail.</summary>
    internal static IReadOnlyList<Entry> Arrange(IEnumerable<Entry> entries)
    {
        var list = new List<Entry>();
        foreach (var entry in entries)
        {
            var unused = entry.Command is CefMenuCommand.Print or CefMenuCommand.ViewSource;
            if (unused)
            {
                continue;
            }
            if (entry.Separator && (list.Count == 0 || list[^1].Separator))
            {
                continue;
            }
            list.Add(entry);
        }
        while (list.Count > 0 && list[^1].Separator)
        {
            list.RemoveAt(list.Count - 1);
        }
        return list;
    }

    private void Show(IReadOnlyList<Entry> entries, Point at, IRunContextMenuCallback callback)
    {
        var answered = false;
        var menu = new ContextMenuStrip();

        void Answer(CefMenuCommand? command)
        {
            if (answered)
            {
                return;
            }
            answered = true;

            if (command is { } chosen)
            {
                callback.Continue(chosen, CefEventFlags.None);
            }
            else
            {
                callback.Cancel();
            }
            callback.Dispose();
        }

        foreach (var entry in entries)
        {
            if (entry.Separator)
            {
                menu.Items.Add(new ToolStripSeparator());
                continue;
            }

            var item = new ToolStripMenuItem(entry.Label)
            {
                Enabled = entry.Enabled,
                Checked = entry.Checked,
            };
            item.Click += (_, _) => Answer(entry.Command);
            menu.Items.Add(item);
        }

        RendarenMenuLayout.Apply(menu, palette());

        // Closed without a choice is still an answer. It is posted, so a click that closes the
        // menu answers first; the menu is disposed afterwards.
        menu.Closed += (_, _) =>
        {
            if (!RendarenBrowser.OnUiThread(host, () =>
            {
                Answer(null);
                menu.Dispose();
            }))
            {
                Answer(null);
            }
        };

        // CEF reports the point at 96 DPI; the menu is shown in the host's device pixels.
        var scale = host.DeviceDpi / 96f;
        menu.Show(host, new Point(
            (int)Math.Round(at.X * scale),
            (int)Math.Round(at.Y * scale)));
    }

    /// <summary>One row of a CEF menu, copied out of the model.</summary>
    internal sealed record Entry(
        CefMenuCommand Command,
        string Label,
        bool Separator,
        bool Enabled = true,
        bool Checked = false);
}
