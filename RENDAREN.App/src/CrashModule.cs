/*
 * Exposes every catalog entry whose Kind is Crash as a tool of "rendaren.crash", copying id, name,
 * category, description and glyph, with no icon. CreateView ignores which tool is asked for and
 * returns a View holding a CrashView in its embedded layout. A navigation target of type
 * "crash-file" is resolved through CrashReferences into dumps that are added to the view.
 */
using RENDAREN.Core;
using RENDAREN.Contracts;
using RENDAREN.Crash;
using System.Windows.Forms;

namespace RENDAREN.App;

/// <summary>The crash analyzer, as an embedded module.</summary>
internal sealed partial class CrashModule : IRendarenModule
{
    public ModuleDescriptor Descriptor { get; }

    public IReadOnlyList<ModuleTool> Tools { get; }

    public CrashModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.crash", Strings.Module_Crash, new Version(0, 1));
        // The catalog is filtered once here, so the tool list reflects ToolCatalog.All at
        // construction time.
        Tools = ToolCatalog.All.Where(t => t.Kind == ToolKind.Crash)
            .Select(t => new ModuleTool(t.Id, t.Name, t.Category, t.Description, t.Glyph, null))
            .ToArray();
    }

    public void Initialize(ModuleContext context)
    {
    }

    public IRendarenView CreateView(string toolId)
    {
        return new View();
    }

    public void Dispose()
    {
    }

    private sealed partial class View : IRendarenView, IRendarenNavigableView
    {
        private readonly CrashView content;

        public View()
        {
            content = new CrashView();
            content.UseEmbeddedLayout();
        }

        public Control Content => content;

        public bool CanClose()
        {
            return true;
        }

        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            var target = request.Target;
            // The null-conditional check lets a null target fall through to the final return.
            if (target?.Type == "crash-file")
            {
                try
                {
                    var dumps = CrashReferences.Resolve(target.Id);
                    // No matching dumps is reported as Unavailable rather than opening an empty
                    // view.
                    if (dumps.Count == 0) return new RendarenNavigationResult(RendarenNavigationStatus.Unavailable, Strings.Crash_ReferenceUnavailable);
                    // If AddDump throws one of the caught exceptions partway through, dumps
                    // already added stay in the view even though Unavailable is returned.
                    foreach (var dump in dumps) content.AddDump(dump);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    return new RendarenNavigationResult(RendarenNavigationStatus.Unavailable, Strings.Crash_ReferenceUnavailable);
                }
                return RendarenNavigationResult.Opened;
            }
            // A request with no target just opens the view. Any other target type, for example
            // "crash-folder", yields Unsupported with no message.
            return target == null ? RendarenNavigationResult.Opened : new RendarenNavigationResult(RendarenNavigationStatus.Unsupported, null);
        }

        public void Dispose()
        {
            content.Dispose();
        }
    }
}
