namespace TextForms.Presenters;

using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using TextForms.Interop;
using TextForms.Terminal;

/// <summary>
/// Renders <see cref="DateTimePicker"/> as a bordered fine-glyph value: checkbox, date/time
/// segments with their segment label, and a drop-down arrow that opens a terminal month calendar
/// (up/down buttons when <see cref="DateTimePicker.ShowUpDown"/>).
/// </summary>
internal sealed class DateTimePickerPresenter: ControlPresenter
{
    private readonly ConditionalWeakTable<DateTimePicker, DateState> _states = new();

    private DateState State(DateTimePicker picker)
        => _states.GetValue(picker, p =>
           {
               DateState state = new();

               p.Validating += (_, e) =>
               {
                   if (!Commit(p, state.Edit))
                   {
                       e.Cancel = true;
                   }
               };

               return state;
           });

    /// <summary>Formats the value by the picker's format, falling back to the custom format.</summary>
    private static string Text(DateTimePicker picker)
    {
        var value = picker.Value;

        var format = picker.Format switch
        {
            DateTimePickerFormat.Short => "d",
            DateTimePickerFormat.Long => "D",
            DateTimePickerFormat.Time => "T",
            _ => picker.CustomFormat ?? "d"
        };

        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>Parses the edit buffer (whole value, or a time for a time-only picker) within the range; false keeps the edit open.</summary>
    private static bool Commit(DateTimePicker picker, FieldEdit edit)
    {
        if (edit.Buffer is null)
        {
            return true;
        }

        if (!DateTime.TryParse(edit.Buffer, CultureInfo.CurrentCulture, DateTimeStyles.None, out var value))
        {
            return false;
        }

        if (picker.Format is DateTimePickerFormat.Time)
        {
            value = picker.Value.Date + value.TimeOfDay;
        }

        if (value < picker.MinDate || value > picker.MaxDate)
        {
            return false;
        }

        edit.Buffer = null;
        picker.Value = value;

        return true;
    }

    /// <summary>Places the entry on its line, spanning the control rows.</summary>
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
        => metrics.ToLine(control.Bounds, metrics.ControlRows);

    /// <summary>Draws checkbox, value and segment label, peeling fields left to right.</summary>
    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var picker = (DateTimePicker)control;
        var body = ValueField.Draw(picker, canvas, context);

        if (picker.ShowCheckBox)
        {
            body.DrawText(0, body.Size.Height / 2, picker.Checked ? "[X]".AsSpan() : "[ ]".AsSpan(), context.StyleOf(picker));
            body = body.Slice(new(Math.Min(4, body.Size.Width), 0, Math.Max(0, body.Size.Width - 4), body.Size.Height));
        }

        var arrows = picker.ShowUpDown ? $"{context.Glyphs.ScrollUp}{context.Glyphs.ScrollDown}" : context.Glyphs.DropDownArrow.ToString();

        DateState state = State(picker);

        if (context.IsFocused(picker) && state.Edit.Buffer is null)
        {
            var label = picker.Format is DateTimePickerFormat.Time
                            ? new[] { "Std", "Min", "Sek" }[state.Part]
                            : new[] { "Tag", "Mon", "Jahr" }[state.Part];

            arrows = $"{label} {arrows}";
        }

        ValueField.Text(picker, body, context, state.Edit, Text(picker), arrows);
    }

    /// <summary>Arrows, Space, F4 and editing keys stay with the picker; others move focus.</summary>
    public override bool WantsKey(Control control, Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Back or Keys.Enter or Keys.Delete or Keys.Space or Keys.F4;

    /// <summary>Accepted so <see cref="HandleChar"/> can type digits and value separators.</summary>
    public override bool WantsChar(Control control, char character)
        => true;

    /// <summary>Types characters into the value; the separator keys are just more digits.</summary>
    public override void HandleChar(Control control, char character)
    {
        var picker = (DateTimePicker)control;

        if (!char.IsControl(character) && character != ' ')
        {
            State(picker).Edit.Insert(Text(picker), character);
        }
    }

    /// <summary>Up/Down step the focused segment, left/right select it; Enter commits.</summary>
    public override void HandleKey(Control control, Keys keyData)
    {
        var picker = (DateTimePicker)control;
        DateState state = State(picker);

        if (keyData is Keys.F4 or (Keys.Alt | Keys.Down))
        {
            Open(picker);
        }
        else if (keyData is Keys.Space && picker.ShowCheckBox)
        {
            picker.Checked = !picker.Checked;
        }
        else if (keyData is Keys.Enter)
        {
            Commit(picker, state.Edit);
        }
        else if (keyData is Keys.Up or Keys.Down)
        {
            Step(picker, keyData is Keys.Up ? 1 : -1);
        }
        else if (state.Edit.Buffer is null && keyData is Keys.Left or Keys.Right)
        {
            state.Part = (state.Part + (keyData is Keys.Right ? 1 : 2)) % 3;
        }
        else
        {
            state.Edit.Key(Text(picker), keyData);
        }
    }

    /// <summary>Wheel steps the focused segment.</summary>
    public override void HandleWheel(Control control, int delta)
        => Step((DateTimePicker)control, delta > 0 ? 1 : -1);

    /// <inheritdoc/>
    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var picker = (DateTimePicker)control;

        if (picker.ShowCheckBox && cell.X is >= 1 and <= 3)
        {
            picker.Checked = !picker.Checked;
        }
        else if (cell.X >= size.Width - (picker.ShowUpDown ? 3 : 2) && cell.X < size.Width - 1)
        {
            if (picker.ShowUpDown)
            {
                Step(picker, cell.X == size.Width - 3 ? 1 : -1);
            }
            else
            {
                Open(picker);
            }
        }
        else
        {
            State(picker).Edit.Start(Text(picker));
        }

        if (!picker.IsDisposed)
        {
            base.HandleClick(control, size, cell, e);
        }
    }

    /// <summary>Steps the value by one unit of the focused segment, clamped to the range.</summary>
    private void Step(DateTimePicker picker, int direction)
    {
        DateState state = State(picker);

        if (!Commit(picker, state.Edit))
        {
            return;
        }

        var value = picker.Value;

        try
        {
            value = picker.Format is DateTimePickerFormat.Time
                        ? state.Part switch
                        {
                            0 => value.AddHours(direction),
                            1 => value.AddMinutes(direction),
                            _ => value.AddSeconds(direction)
                        }
                        : state.Part switch
                        {
                            0 => value.AddDays(direction),
                            1 => value.AddMonths(direction),
                            _ => value.AddYears(direction)
                        };

            picker.Value = value < picker.MinDate ? picker.MinDate : value > picker.MaxDate ? picker.MaxDate : value;
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>Opens the terminal month calendar popup below the control and adopts the chosen date.</summary>
    private void Open(DateTimePicker picker)
    {
        if (picker.ShowUpDown || !Commit(picker, State(picker).Edit))
        {
            return;
        }

        ControlAccess.OnDropDown(picker, EventArgs.Empty);

        if (picker.IsDisposed)
        {
            return;
        }

        try
        {
            Size page = new(30, 11);

            using ControlDropDownForm form = new(picker, page)
            {
                AutoScaleMode = AutoScaleMode.None,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual
            };

            MonthCalendar calendar = new()
            {
                MinDate = picker.MinDate,
                MaxDate = picker.MaxDate,
                MaxSelectionCount = 1,
                Location = Point.Empty
            };

            calendar.SetDate(picker.Value.Date);
            form.Controls.Add(calendar);

            calendar.DateSelected += (_, _) => form.DialogResult = DialogResult.OK;
            form.ActiveControl = calendar;

            if (form.ShowDialog(picker.FindForm()) == DialogResult.OK && !picker.IsDisposed)
            {
                DateTime date = calendar.SelectionStart.Date + picker.Value.TimeOfDay;
                picker.Value = date < picker.MinDate ? picker.MinDate : date > picker.MaxDate ? picker.MaxDate : date;
            }
        }
        finally
        {
            if (!picker.IsDisposed)
            {
                ControlAccess.OnCloseUp(picker, EventArgs.Empty);
            }
        }
    }

    /// <summary>Segment selection and draft edit per picker.</summary>
    private sealed class DateState
    {
        /// <summary>Focused segment: 0 day/hour, 1 month/minute, 2 year/second.</summary>
        internal int Part;

        /// <summary>Draft edit of the value text.</summary>
        internal readonly FieldEdit Edit = new();
    }
}
