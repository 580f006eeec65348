using RENDAREN.Theming;

namespace RENDAREN.Contracts;

// The interfaces' former default members (net48 has no default interface methods): a module or view
// that defines its own public ApplyTheme(ThemePalette) gets it called; the others ignore the theme. A module
// that defines its own public Categories gets them read; the others have none.
public static class RendarenContractDefaults
{
    extension(IRendarenModule module)
    {
        public IReadOnlyList<ModuleCategory> Categories =>
            module.GetType().GetProperty("Categories")?.GetValue(module) as IReadOnlyList<ModuleCategory> ?? Array.Empty<ModuleCategory>();

        public void ApplyTheme(ThemePalette palette) => Apply(module, palette);
    }

    extension(IRendarenView view)
    {
        public void ApplyTheme(ThemePalette palette) => Apply(view, palette);
    }

    static void Apply(object target, ThemePalette palette) =>
        target.GetType().GetMethod("ApplyTheme", [typeof(ThemePalette)])?.Invoke(target, [palette]);
}
