/*
 * Derives from ListBox and leaves every inherited behaviour as it is.
 */
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenListBox : ListBox
{
}
