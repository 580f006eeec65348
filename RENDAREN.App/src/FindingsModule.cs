/*
 * Publishes one "findings" tool. Each view is a new FindingsView built from the capture function,
 * the host context and the optional support callback. Initialize has to run before CreateView: the
 * context field starts as null and is passed on unchecked.
 */
using RENDAREN.Contracts;

namespace RENDAREN.App;

/// <summary>The shared diagnostic findings, as an embedded module.</summary>
internal sealed partial class FindingsModule : IRendarenModule
{
    Func<DiagnosticFindingSnapshot> capture;
    Action<SupportRequest>? support;
    /// <summary>
    /// The null-forgiving initializer only silences the nullability warning; the field stays null
    /// until Initialize.
    /// </summary>
    ModuleContext context = null!;
    public ModuleDescriptor Descriptor { get; }

    public FindingsModule(Func<DiagnosticFindingSnapshot> capture, Action<SupportRequest>? support = null)
    {
        this.capture = capture;
        this.support = support;
        Descriptor = new ModuleDescriptor("rendaren.findings", Strings.Findings_Title, new Version(1, 0));
    }

    /// <summary>
    /// This expression-bodied property builds a new list, looking up the strings again, on every
    /// read.
    /// </summary>
    public IReadOnlyList<ModuleTool> Tools =>
    [
        new ModuleTool("findings", Strings.Findings_Title, "system", Strings.Findings_Description, "ⓘ", null)
    ];

    public void Initialize(ModuleContext context)
    {
        this.context = context;
    }

    public IRendarenView CreateView(string toolId)
    {
        // Unlike the display module, an unknown id here throws ArgumentOutOfRangeException.
        if (toolId != "findings") throw new ArgumentOutOfRangeException(nameof(toolId));
        return new FindingsView(capture, context, support);
    }

    public void Dispose()
    {
    }
}
