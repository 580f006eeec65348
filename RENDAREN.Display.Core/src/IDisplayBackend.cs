/*
 * Declares backend operations to read display state, preview and commit changes, and restore an
 * opaque restore point.
 */
namespace RENDAREN.Display;

public interface IDisplayBackend
{
    DisplayState Read();
    object CaptureRestorePoint();
    void Preview(DisplayChange change);
    void Commit();
    void Restore(object restorePoint);
}
