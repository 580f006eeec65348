namespace RENDAREN.MMC.Hosting;

/// <summary>What the snap-ins' console calls reach of the console: its window, its scope items and its image lists.</summary>
internal sealed partial class MmcConsole
{
    private ImageListAdapter? _scopeImages, _resultImages;
    private int _nextImageBase = 1;   // position 0 stays blank: the tree shows it for nodes without an image of their own

    /// <summary>The window that shows this console; null while none does.</summary>
    public MainForm? Window { get; set; }

    /// <summary>Every scope node by the HSCOPEITEM the snap-ins know it by.</summary>
    public Dictionary<nint, ScopeNode> Items { get; } = [];

    /// <summary>The console tree's images and the result list's small and large ones; each snap-in writes from its own index base.</summary>
    public ImageList ScopeImages { get; } = new() { ColorDepth = ColorDepth.Depth32Bit };
    public ImageList ResultImages { get; } = new() { ColorDepth = ColorDepth.Depth32Bit };
    public ImageList LargeResultImages { get; } = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(32, 32) };

    /// <summary>A block of image positions for one snap-in's own indexes.</summary>
    public int ReserveImages() { int start = _nextImageBase; _nextImageBase += 256; return start; }

    public ImageListAdapter ScopeImageList => _scopeImages ??= new ImageListAdapter(ScopeImages, null, () => 0);
    public ImageListAdapter ResultImageList => _resultImages ??= new ImageListAdapter(ResultImages, LargeResultImages, () => 0);
}
