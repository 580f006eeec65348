using System.Windows.Forms;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// Buffer, caret and selection anchor of a numeric field while it is being
/// edited.
/// </summary>
internal sealed class FieldEdit
{
    internal string Buffer;   // null while not editing
    internal int Caret;
    internal int Anchor;

    internal void Start(string text)
    {
        Buffer = text;
        Anchor = 0;
        Caret = text.Length;
    }

    internal void Insert(string text, char value)
    {
        if (Buffer == null) Start(text);
        int start = Math.Min(Caret, Anchor), end = Math.Max(Caret, Anchor);
        Buffer = Buffer[..start] + value + Buffer[end..];
        Caret = Anchor = start + 1;
    }

    /// <summary>Edits the field text; returns false when the key is not an
    /// editing key.</summary>
    internal bool Key(string text, Keys key)
    {
        if (key == (Keys.Control | Keys.A)) { Start(Buffer ?? text); return true; }
        if (key == Keys.Escape) { Buffer = null; return true; }
        switch (key & Keys.KeyCode)
        {
            case Keys.Back: case Keys.Delete: case Keys.Left: case Keys.Right:
            case Keys.Home: case Keys.End:
                break;
            default:
                return false;
        }
        if (Buffer == null) Start(text);
        int lo = Math.Min(Caret, Anchor), hi = Math.Max(Caret, Anchor);
        switch (key & Keys.KeyCode)
        {
            case Keys.Back: if (lo == hi) lo = Math.Max(0, lo - 1); break;
            case Keys.Delete: if (lo == hi) hi = Math.Min(Buffer.Length, hi + 1); break;
            case Keys.Home: Caret = 0; break;
            case Keys.End: Caret = Buffer.Length; break;
            case Keys.Left: Caret = Math.Max(0, Caret - 1); break;
            case Keys.Right: Caret = Math.Min(Buffer.Length, Caret + 1); break;
        }
        if ((key & Keys.KeyCode) is Keys.Back or Keys.Delete)
        {
            Buffer = Buffer[..lo] + Buffer[hi..];
            Caret = Anchor = lo;
        }
        else if ((key & Keys.Shift) == 0)
            Anchor = Caret;
        return true;
    }
}

/// <summary>The field layout shared by the numeric up-down and the domain
/// box: a frame when there is room for one, brackets when there is not.
/// The right edge is reserved for the suffix.</summary>
internal static class ValueField
{
    internal static Canvas Draw(Control control, Canvas canvas, PaintContext context)
    {
        var style = context.StyleOf(control);
        canvas.Fill(' ', style);
        if (canvas.Size.Height >= 3 && canvas.Size.Width >= 3)
        {
            context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, style,
                sunken: false);
            return canvas.Slice(new(1, 1, canvas.Size.Width - 2, canvas.Size.Height - 2));
        }
        canvas.Set(0, 0, context.Glyphs.FieldLeft, style);
        canvas.Set(canvas.Size.Width - 1, 0, context.Glyphs.FieldRight, style);
        return canvas.Slice(new(1, 0, Math.Max(0, canvas.Size.Width - 2), Math.Max(1, canvas.Size.Height)));
    }

    internal static void Text(Control control, Canvas canvas, PaintContext context, FieldEdit edit,
        string text, string suffix)
    {
        var style = context.StyleOf(control);
        int row = Math.Max(0, canvas.Size.Height / 2);
        int room = Math.Max(0, canvas.Size.Width - suffix.Length - 1);
        string shown = edit.Buffer ?? text;
        // Scroll so the caret stays on the visible part of the field.
        int offset = edit.Buffer != null ? Math.Max(0, edit.Caret - room + 1) : 0;
        offset = Math.Min(offset, shown.Length);
        canvas.DrawText(0, row, shown.AsSpan(offset, Math.Min(room, shown.Length - offset)), style);
        canvas.DrawText(Math.Max(0, canvas.Size.Width - suffix.Length), row, suffix, style);
        if (context.IsFocused(control))
            context.SetCursor(canvas, new(Math.Min(Math.Max(0, room - 1),
                edit.Buffer != null ? edit.Caret - offset : 0), row));
    }
}
