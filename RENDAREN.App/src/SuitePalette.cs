using System.Runtime.CompilerServices;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>
/// Tool-window colour palette, derived from the one shared palette model whose tokens the skin and the launcher paint with.
/// </summary>
internal static class SuitePalette
{
	private static ThemePalette? custom;

	/// <summary>One <see cref="ThemeContext"/> per control that <see cref="Apply"/> painted directly.</summary>
	private static readonly ConditionalWeakTable<Control, ThemeContext> applied = new();

	/// <summary>The seed colours every tool window shares; the light base.</summary>
	public static ThemePalette Light => ThemePalette.Light;

	/// <summary>The seed colours every tool window shares; the dark base.</summary>
	public static ThemePalette Dark => ThemePalette.Dark;

	/// <summary>The palette for a light or dark appearance when no host pushes one (a fresh submission form, or a standalone
	/// tool window): the custom palette when one is set, otherwise the matching base.</summary>
	public static ThemePalette For(bool dark) => custom ?? (dark ? Dark : Light);

	/// <summary>The palette for <paramref name="control"/>'s subtree: its pushed <see cref="ThemeContext"/> when a host
	/// reached it, then one <see cref="Apply"/> gave it directly, then the custom palette, then the resolved active
	/// theme.</summary>
	internal static ThemePalette For(Control control)
		=> RendarenThemeHost.FindContext(control)?.Current ?? (applied.TryGetValue(control, out ThemeContext? local) ? local.Current : custom ?? ThemeResolver.LoadActive());

	/// <summary>Paints <paramref name="control"/> with <paramref name="palette"/> exactly: the fallback when no push reached
	/// it, applied through one <see cref="ThemeContext"/> per control (kept across repaints).</summary>
	internal static void Apply(Control control, ThemePalette palette)
	{
		ThemeContext context = applied.GetValue(control, _ => new ThemeContext(palette));
		context.Apply(palette);
		control.Invalidate();
	}

	/// <summary>True when a custom palette is set. When false the window follows <see cref="Light"/> / <see cref="Dark"/>.</summary>
	public static bool HasCustom => custom is not null;

	/// <summary>Sets or clears (<see langword="null"/>) the custom palette. The base colours are pinned as a derived model's
	/// literal overrides (<see cref="ThemePalette.WithBaseColors"/>).</summary>
	public static void SetCustom(ThemePalette? palette) => custom = palette?.WithBaseColors();
}
