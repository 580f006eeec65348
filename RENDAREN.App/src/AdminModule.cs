/*
 * Builds the admin module's tool list from the catalog's admin tools plus one check entry for each
 * script recipe that no catalog tool already covers, and opens an AdminView on the recipe a tool
 * targets. Views forward navigation to the host under the module id and report the view's current
 * findings as diagnostic findings.
 */
using RENDAREN.Admin;
using RENDAREN.Contracts;
using RENDAREN.Core;

namespace RENDAREN.App;

// Turns the library's administration scripts into catalog entries once.
// A recipe that reaches a native tool of the same target keeps that tool's entry.
internal sealed class AdminModule : IRendarenModule
{
    private ModuleContext? context;

    /// <summary>
    /// Wraps the name in the check format when any space-separated word matches one of the
    /// semicolon-separated verbs, ignoring case; otherwise the name is returned unchanged.
    /// </summary>
    private static string CheckName(string name)
    {
        if (Strings.Admin_CheckVerbs.Split(';').Any(verb => name.Split(' ')
                .Contains(verb, StringComparer.CurrentCultureIgnoreCase)))
            return string.Format(Strings.Admin_CheckName, name);
        return name;
    }

    public ModuleDescriptor Descriptor { get; } = new("rendaren.admin",
        ToolCatalog.DisplayName("troubleshooting"), new Version(0, 1));

    /// <summary>
    /// A recipe is skipped when an admin catalog tool targets it or when its check id is already
    /// taken, so these ids never collide with catalog ids; a blank category falls back to
    /// administration.
    /// </summary>
    internal ToolEntry[] DiscoveredTools { get; } = ScriptCatalog.All
        .Where(r => !ToolCatalog.All.Any(t => t.Kind == ToolKind.Admin && t.Target == r.Id)
            && !ToolCatalog.All.Any(t => t.Id == "check-" + r.Id))
        .Select(r => new ToolEntry("check-" + r.Id, CheckName(r.Name),
            r.Category.Length > 0 ? ToolCategories.Key(r.Category) : "administration",
            r.Description, "ⓘ", ToolKind.Admin, r.Id, "troubleshooting",
            r.Keywords + " PowerShell", "", ""))
        .ToArray();

    private IEnumerable<ToolEntry> AllTools => ToolCatalog.All
        .Where(t => t.Kind == ToolKind.Admin).Concat(DiscoveredTools);

    public IReadOnlyList<ModuleTool> Tools => AllTools
        .Select(t => new ModuleTool(t.Id, t.Name, t.Category, t.Description, t.Glyph)).ToArray();

    public void Initialize(ModuleContext context) => this.context = context;

    public IRendarenView CreateView(string toolId)
    {
        // Single throws when the id is unknown or appears more than once.
        string recipe = AllTools.Single(t => t.Id == toolId).Target;
        return new View(recipe, context);
    }

    public void Dispose() { }

    private sealed class View : IRendarenView, IRendarenDiagnosticFindingSource
    {
        private readonly AdminView content;

        public View(string recipe, ModuleContext? context)
        {
            content = new();
            content.SelectRecipe(recipe);
            content.OpenTool = context?.OpenTool;
            content.ToolName = context?.ToolName;
            // A missing target name becomes an empty string, and only the result's success flag
            // reaches the view.
            if (context?.Navigate is { } navigate)
                content.Navigate = target => navigate(new(target.Tool, target.Route, new(
                    target.Kind, target.Id, target.Name ?? "", "rendaren.admin"))).Succeeded;
        }

        public Control Content => content;
        public IReadOnlyList<DiagnosticFinding> Findings => [.. content.CurrentFindings
            .Select(ToFinding)];

        internal static DiagnosticFinding ToFinding(Finding finding)
            => AdminFindingAdapter.Convert(finding);

        public bool CanClose() => true;

        public void Dispose() => content.Dispose();
    }
}
