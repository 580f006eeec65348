/*
 * Applies a theme palette to WinForms tool strips and menus, sizing item padding and margins from
 * each control's font height. Each strip's current palette is kept in a weak table, and event
 * handlers attached on the first call re-apply styling when items are added, the font changes or a
 * popup opens. StyleItem descends into submenus by calling Apply on their drop-downs, so a whole
 * menu tree is styled from its root. The renderer paints backgrounds, text, arrows and checks from
 * the palette, and swaps in black or white when text would be hard to read on the selection color.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>Attaches theme-aware WinForms menu styling and font-based scaling.</summary>
public static class RendarenMenuLayout
{
    /// <summary>Styles a toolstrip from its actual font metrics without changing its contents.</summary>
    public static void Apply(ToolStrip strip, ThemePalette palette)
    {
        ArgumentNullException.ThrowIfNull(strip);
        ArgumentNullException.ThrowIfNull(palette);
        // The factory runs only the first time a strip is seen, so handlers are attached once.
        // They read attached.Palette instead of the palette argument, so a later Apply with a new
        // palette reaches them.
        var state = States.GetValue(strip, control => {
            var attached = new MenuState(palette);
            control.ItemAdded += (_, e) => { var item = e.Item; if (item is not null) StyleItem(item, attached.Palette); };
            control.FontChanged += (_, _) => Apply(control, attached.Palette);
            if (control is ToolStripDropDown popup)
            {
                popup.Opening += (_, _) => Apply(control, attached.Palette);
            }

            return attached;
        });
        // The renderer keeps the palette it was built with, so it is replaced only when the
        // palette changed or a different renderer is installed.
        var changedPalette = !state.Palette.Equals(palette);
        state.Palette = palette;
        // ResumeLayout sits in finally so a failure while styling cannot leave layout suspended.
        strip.SuspendLayout();
        try {
            strip.BackColor = palette.Surface;
            strip.ForeColor = palette.Text;
            if ((strip is ToolStripDropDown || strip is MenuStrip) && (changedPalette || strip.Renderer is not RendarenMenuRenderer))
            {
                strip.Renderer = new RendarenMenuRenderer(palette);
            }

            foreach (ToolStripItem item in strip.Items) StyleItem(item, palette);
            if (strip is ToolStripDropDown)
            {
                // Only Available items count, so hidden first or last items do not take the edge
                // spacing.
                var visible = strip.Items.Cast<ToolStripItem>().Where(item => item.Available).ToArray();
                // A font height of 20 gives 5; anything under 16 gives the floor of 4.
                var vertical = Math.Max(4, strip.Font.Height / 4);
                if (visible.Length > 0)
                {
                    // With a single visible item, that item gets both the top and the bottom
                    // spacing.
                    visible[0].Margin = new Padding(visible[0].Margin.Left, vertical, visible[0].Margin.Right, visible[0].Margin.Bottom);
                    visible[^1].Margin = new Padding(visible[^1].Margin.Left, visible[^1].Margin.Top, visible[^1].Margin.Right, vertical);
                }
            }
        } finally { strip.ResumeLayout(true); }
    }

    private sealed class MenuState {
        public ThemePalette Palette;
        public MenuState(ThemePalette palette) => Palette = palette;
    }

    private static readonly ConditionalWeakTable<ToolStrip, MenuState> States = new();
    private static readonly ConditionalWeakTable<ToolStripMenuItem, object> Submenus = new();

    private static void StyleItem(ToolStripItem item, ThemePalette palette)
    {
        if (item is not ToolStripMenuItem menu) return;
        menu.BackColor = palette.Surface;
        menu.ForeColor = palette.Text;
        // Example: a font height of 20 gives vertical Math.Round(7.5) = 8 and horizontal 15; a
        // font height of 12 rises to 16, giving 6 and 12.
        var rowHeight = Math.Max(16, menu.Font.Height);
        var vertical = Math.Max(6, (int)Math.Round(rowHeight * 0.375));
        var horizontal = Math.Max(12, (int)Math.Round(rowHeight * 0.75));
        menu.Padding = new Padding(horizontal, vertical, horizontal, vertical);
        menu.Margin = new Padding(1, 0, 1, 0);
        // Submenus works as a set, so DropDownOpening is hooked at most once per item even when
        // styling repeats. The handler uses the owner's current palette, and does nothing if the
        // owner was never styled.
        if (!Submenus.TryGetValue(menu, out _))
        {
            Submenus.Add(menu, new object());
            menu.DropDownOpening += (_, _) => { if (menu.Owner is { } owner && States.TryGetValue(owner, out var state)) Apply(menu.DropDown, state.Palette); };
        }
        // The recursion also registers the drop-down in States, so its own handlers follow later
        // palette changes.
        if (menu.HasDropDownItems) Apply(menu.DropDown, palette);
    }
}

internal sealed class RendarenMenuRenderer(ThemePalette palette) : ToolStripProfessionalRenderer
{
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
        if (e.Item is not ToolStripMenuItem)
        {
            base.OnRenderMenuItemBackground(e);
            return;
        }

        // Disabled items never show the highlight, even while hovered.
        var active = (e.Item.Selected || e.Item.Pressed) && e.Item.Enabled;
        using var brush = new SolidBrush(active ? palette.Selection : palette.Surface);
        e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
        if (active)
        {
            using var pen = new Pen(palette.Border);
            // DrawRectangle covers width + 1 pixels, hence the -1; Math.Max keeps a zero-sized
            // item from giving negative sizes.
            e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, e.Item.Width - 1), Math.Max(0, e.Item.Height - 1));
        }
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        e.TextRectangle = ThemePainter.MenuContentBounds(e.Item, e.TextRectangle);
        e.TextColor = !e.Item.Enabled ? palette.Muted : e.Item.Selected || e.Item.Pressed ? BestContrast(palette.Selection, palette.Text) : palette.Text;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
        e.ArrowRectangle = ThemePainter.MenuContentBounds(e.Item, e.ArrowRectangle);
        // A null item counts as disabled and gets the muted color.
        e.ArrowColor = e.Item?.Enabled != true ? palette.Muted : e.Item.Selected || e.Item.Pressed ? BestContrast(palette.Selection, palette.Text) : palette.Text;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) => ThemePainter.MenuCheck(e, !e.Item.Enabled ? palette.Muted : e.Item.Selected || e.Item.Pressed ? BestContrast(palette.Selection, palette.Text) : palette.Text);

    // Selection backgrounds come from one dynamic palette while menu text can retain a user's custom color.
    // Prefer the configured text color, but choose the selected surface's higher-contrast neutral when that
    // color would not be readable.
    private static Color BestContrast(Color background, Color preferred) {
        // Converts an sRGB channel to linear light before the luminance weights are applied.
        static double Linear(byte value) {
            var channel = value / 255.0;
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }
        static double Luminance(Color color) => 0.2126*Linear(color.R) + 0.7152*Linear(color.G) + 0.0722*Linear(color.B);
        static double Ratio(double a, double b) => (Math.Max(a, b) + 0.05)/(Math.Min(a, b) + 0.05);
        var inputLuminance = Luminance(background);
        // A contrast ratio of at least 4.5 keeps the preferred color.
        if (Ratio(inputLuminance, Luminance(preferred)) >= 4.5) return preferred;
        // Ratio against 0 is black and against 1 is white, and ties pick black. Example: at
        // luminance 0.2, black gives 5.0 and white 4.2, so black wins.
        return Ratio(inputLuminance,0) >= Ratio(inputLuminance,1) ? Color.Black : Color.White;
    }
}
