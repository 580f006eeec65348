using RENDAREN.UI.WinForms;
using TextForms.Presenters;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Registers RENDAREN's WinForms presenters, which a RENDAREN application uses in place of TextForms'
/// own WinFormsPresenters defaults.
/// </summary>
public static class RendarenTerminalPresenters
{
    /// <summary>
    /// Registers each RENDAREN presenter unless one is already there. Call it before
    /// WinFormsPresenters.TryRegisterAll, so it claims the types first:
    ///
    ///   RendarenTerminalPresenters.Register(presenters);
    ///   WinFormsPresenters.TryRegisterAll(presenters);
    /// </summary>
    public static void Register(TextForms.Presenters.PresenterCollection presenters)
    {
        presenters.TryRegister<RendarenMessageBox.MessageLayout>(() => new MessageBoxPresenter());
        presenters.TryRegister<RendarenFactList>(() => new FactListPresenter());
        presenters.TryRegister<RendarenTerminal>(() => new TerminalPresenter());
        presenters.TryRegister<RendarenTreemap>(() => new TreemapPresenter());
        presenters.TryRegister<RendarenBlockMap>(() => new BlockMapPresenter());
        presenters.TryRegister<RendarenCpuPackage>(() => new RendarenPaintPresenter<RendarenCpuPackage>());
        presenters.TryRegister<RendarenMemoryModule>(() => new RendarenPaintPresenter<RendarenMemoryModule>());
        presenters.TryRegister<RendarenWindowsDisplay>(() => new RendarenPaintPresenter<RendarenWindowsDisplay>());
        presenters.TryRegister<Control>(() => new RendarenPaintPresenter<Control>());
    }
}
