namespace RENDAREN.Boot;


public sealed partial class BootView
{
    private readonly IBcdStore? liveStore; // The running system (null without administrator rights).
    private IBcdStore? store;              // The store shown now: the system, or another one found or opened.
    private BcdSession? session;
}
