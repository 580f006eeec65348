/*
 * Reports whether a control, or any control above it in the parent chain, is disposed or still
 * disposing.
 */
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

internal static class ControlLifetime
{
	// Reject carriers that are ending as well as fully disposed ones.
	internal static bool IsEnding(Control? control)
	{
		for (var current = control; current is not null; current = current.Parent)
			if (current.IsDisposed || current.Disposing)
				return true;
		return false;
	}
}
