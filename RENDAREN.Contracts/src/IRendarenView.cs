/*
 * A tool's view: hosts a WinForms control and can refuse closing.
 */
using RENDAREN.Theming;
using System.Windows.Forms;

namespace RENDAREN.Contracts;

public interface IRendarenView : IDisposable
{
    Control Content { get; }

    bool CanClose();
}
