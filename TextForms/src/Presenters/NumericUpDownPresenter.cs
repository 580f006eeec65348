namespace TextForms.Presenters;

using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using TextForms.Terminal;

/// <summary>
/// Renders <see cref="NumericUpDown"/> as a bordered value with fine-glyph arrow buttons,
/// hex editing and mouse-wheel/arrow stepping but no spin-box popup.
/// </summary>
internal sealed class NumericUpDownPresenter: ControlPresenter
{
    private readonly ConditionalWeakTable<NumericUpDown, FieldEdit> _edits = new();

    private FieldEdit Edit(NumericUpDown number)
        => _edits.GetValue(number, n =>
           {
               FieldEdit edit = new();

               n.Validating += (_, e) =>
               {
                   if (!Commit(n, edit))
                   {
                       e.Cancel = true;
                   }
               };

               return edit;
           });

    /// <summary>Parses the edit buffer and assigns the clamped value; false keeps the edit open.</summary>
    private static bool Commit(NumericUpDown number, FieldEdit edit)
    {
        if (edit.Buffer is null)
        {
            return true;
        }

        decimal parsed;

        if (number.Hexadecimal)
        {
            if (!long.TryParse(edit.Buffer, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var value))
            {
                return false;
            }

            parsed = value;
        }
        else if (!decimal.TryParse(edit.Buffer, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
        {
            return false;
        }

        edit.Buffer = null;
        number.Value = Math.Clamp(parsed, number.Minimum, number.Maximum);

        return true;
    }

    /// <summary>Places the box on its line, spanning the control rows.</summary>
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
        => metrics.ToLine(control.Bounds, metrics.ControlRows);

    /// <summary>Draws the value with its vertical arrow buttons.</summary>
    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var number = (NumericUpDown)control;

        ValueField.Text(number, ValueField.Draw(number, canvas, context), context, Edit(number), number.Text,
                        $"{context.Glyphs.ScrollUp}{context.Glyphs.ScrollDown}");
    }

    /// <summary>Digits and arrows edit/step the value; navigation keys still leave.</summary>
    public override bool WantsKey(Control control, Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Back or Keys.Enter or Keys.Delete or Keys.Home or Keys.End;

    /// <summary>Accepted so <see cref="HandleChar"/> can type digits into the value.</summary>
    public override bool WantsChar(Control control, char character)
        => true;

    /// <summary>Up/Down step the value (committing first), the other keys edit the buffer.</summary>
    public override void HandleKey(Control control, Keys keyData)
    {
        var number = (NumericUpDown)control;

        if ((keyData & Keys.Alt) != 0)
        {
            return;
        }

        FieldEdit edit = Edit(number);

        if (keyData is Keys.Enter)
        {
            Commit(number, edit);

            return;
        }

        if (keyData is Keys.Up or Keys.Down && number.InterceptArrowKeys)
        {
            if (!Commit(number, edit))
            {
                return;
            }

            if (keyData is Keys.Up)
            {
                number.UpButton();
            }
            else
            {
                number.DownButton();
            }
        }
        else if (!number.ReadOnly)
        {
            edit.Key(number.Text, keyData);
        }
    }

    /// <summary>Types digits into the edit buffer.</summary>
    public override void HandleChar(Control control, char character)
    {
        var number = (NumericUpDown)control;

        if (!number.ReadOnly && !char.IsControl(character))
        {
            Edit(number).Insert(number.Text, character);
        }
    }

    /// <summary>Commits the edit, then steps the value by wheel notch.</summary>
    public override void HandleWheel(Control control, int delta)
    {
        var number = (NumericUpDown)control;

        if (!Commit(number, Edit(number)))
        {
            return;
        }

        if (delta > 0)
        {
            number.UpButton();
        }
        else
        {
            number.DownButton();
        }
    }

    /// <inheritdoc/>
    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var number = (NumericUpDown)control;

        if (cell.X >= size.Width - 3 && cell.X < size.Width - 1)
        {
            if (!Commit(number, Edit(number)))
            {
                return;
            }

            if (cell.X == size.Width - 3)
            {
                number.UpButton();
            }
            else
            {
                number.DownButton();
            }
        }
        else if (!number.ReadOnly)
        {
            Edit(number).Start(number.Text);
        }

        base.HandleClick(control, size, cell, e);
    }
}
