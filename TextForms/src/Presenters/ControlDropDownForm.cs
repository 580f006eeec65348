namespace TextForms.Presenters;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Popup <see cref="Form"/> that hosts a dropped-down embedded <see cref="Control"/>.
/// Escape, F4, Alt+Up and Alt+Down cancel the drop-down.
/// </summary>
internal sealed class ControlDropDownForm : Form
{
    public ControlDropDownForm(Control anchor, Size cellSize)
    {
        OwnerControl = anchor;
        CellSize = cellSize;
    }

    internal Control OwnerControl { get; }
    internal Size CellSize { get; }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData is Keys.Escape or Keys.F4 or (Keys.Alt | Keys.Up) or (Keys.Alt | Keys.Down))
        {
            DialogResult = DialogResult.Cancel;
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
