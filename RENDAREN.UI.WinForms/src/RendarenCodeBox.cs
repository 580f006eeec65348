/*
 * Collects a fixed-length numeric code from typing, pasting or the accessibility Value, and stores
 * only ASCII digits up to Digits long. Every input path ends in the Code setter, which cleans the
 * text and raises CodeChanged only when the stored string actually changes. AppendDigits adds
 * Completed, raised when the code first becomes full. OnPaint lays out cells with Cells, draws
 * each one in classic or modern palette style, marks the current slot, and puts dots between
 * groups. The digit font is cached and dropped on font or size changes so the next paint rebuilds
 * it for the new height.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// One logical verification code in slots of <see cref="GroupSize"/> digits separated by a dot.
/// Digits are typed as one value; grouping and spacing are display only.
/// </summary>
[DefaultEvent(nameof(Completed))]
public class RendarenCodeBox : Control, IPaletteAware
{
    public event EventHandler? Completed;
    public event EventHandler? CodeChanged;

    private string code = "";
    private int digits = 6;
    private int groupSize = 3;

    public RendarenCodeBox()
    {
        // The control paints everything itself, double-buffered; Selectable together with TabStop
        // lets it take keyboard focus.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Text;
        Size = new Size(400, 58);
        ImeMode = ImeMode.Disable;
    }

    /// <summary>Total code length.</summary>
    [DefaultValue(6)]
    public int Digits
    {
        get => digits;
        set
        {
            // Reassigning Code re-cleans it at the new length, so shrinking Digits from 6 to 4
            // turns "123456" into "1234" and raises CodeChanged.
            digits = Math.Max(1, value);
            Code = code;
            Invalidate();
        }
    }

    /// <summary>Digits per visible part.</summary>
    [DefaultValue(3)]
    public int GroupSize
    {
        get => groupSize;
        set
        {
            // Grouping only affects layout, so the stored code is left untouched.
            groupSize = Math.Max(1, value);
            Invalidate();
        }
    }

    /// <summary>Digits typed or filled so far.</summary>
    [DefaultValue("")]
    public string Code
    {
        get => code;
        set
        {
            // Comparing after cleaning means assigning "12a3" over "123" changes nothing and
            // raises no event.
            var clean = Clean(value);
            if (clean == code) return;
            code = clean;
            Invalidate();
            CodeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>True once every digit is present.</summary>
    public bool IsComplete => code.Length == digits;

    /// <summary>Wrong code — red frame until the next keypress.</summary>
    [DefaultValue(false)]
    public bool Failed
    {
        get => failed;
        set
        {
            if (failed == value) return;
            failed = value;
            Invalidate();
        }
    }

    public void Clear() => Code = "";

    private bool failed;
    private ThemePalette palette = ThemePalette.Light;
    public void ApplyPalette(ThemePalette value) { palette = value; Invalidate(); }

    /// <summary>
    /// A null input becomes empty; char.IsAsciiDigit keeps only 0 to 9, so other Unicode digits are
    /// dropped, and Take cuts anything beyond Digits.
    /// </summary>
    private string Clean(string? text) =>
        new string((text ?? "").Where(char.IsAsciiDigit).Take(digits).ToArray());

    internal void AppendDigits(string text)
    {
        // Capturing the state first makes Completed fire only on the step from incomplete to full;
        // typing into a full box truncates back to the same code and raises nothing.
        var wasComplete = IsComplete;
        // Any new input removes the failure frame.
        Failed = false;
        Code = code + text;
        if (IsComplete && !wasComplete) Completed?.Invoke(this, EventArgs.Empty);
    }

    internal void Erase()
    {
        Failed = false;
        // Backspace on an empty code does nothing beyond clearing Failed.
        if (code.Length > 0) Code = code[..^1];
    }

    /// <summary>
    /// Masking with KeyCode makes Backspace count with any modifier, such as Ctrl+Backspace, while
    /// Delete counts only without modifiers; both then reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) == Keys.Back || keyData == Keys.Delete || base.IsInputKey(keyData);

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Characters that are not digits are left unhandled for the base control and parents.
        if (!char.IsAsciiDigit(e.KeyChar)) return;
        e.Handled = true;
        AppendDigits(e.KeyChar.ToString());
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyData == (Keys.Control | Keys.V) || e.KeyData == (Keys.Shift | Keys.Insert))
        {
            // SuppressKeyPress stops the control character from the paste chord arriving in
            // OnKeyPress.
            e.Handled = e.SuppressKeyPress = true;
            Paste();
        }
        else if (e.KeyData == Keys.Back)
        {
            e.Handled = true;
            Erase();
        }
        else if (e.KeyData == Keys.Delete || e.KeyData == (Keys.Control | Keys.Back))
        {
            // Delete and Ctrl+Backspace wipe the whole code rather than one digit.
            e.Handled = true;
            Failed = false;
            Clear();
        }
    }

    private void Paste()
    {
        // Clipboard access errors raised as ExternalException end the paste silently.
        try
        {
            if (!Clipboard.ContainsText()) return;
            var text = Clean(Clipboard.GetText());
            if (text.Length == 0) return;
            // The field is reset directly, bypassing the setter, so pasting replaces the code
            // rather than appending to it. For example, with "123456" present, pasting "12 34 56"
            // still raises CodeChanged and Completed again.
            code = "";
            AppendDigits(text);
        }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus triggers OnGotFocus, which repaints so the caret appears.
        Focus();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnFontChanged(EventArgs e)
    {
        // The cached font is sized from Height and the font family, so it is dropped here and
        // rebuilt lazily in OnPaint.
        digitFont?.Dispose();
        digitFont = null;
        base.OnFontChanged(e);
    }

    protected override void OnResize(EventArgs e)
    {
        digitFont?.Dispose();
        digitFont = null;
        base.OnResize(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) digitFont?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Cell rectangles — group boundaries read as extra space, like a card number.</summary>
    internal Rectangle[] Cells()
    {
        // All proportions are relative to Height, so cells scale with the control.
        const float cellRatio = 0.79310346f;
        const float gapRatio = 0.13793103f;
        const float groupGapRatio = 0.37931034f;
        // Counts boundaries between groups: 6 digits in groups of 3 gives 5/3 = 1; 7 digits gives
        // 6/3 = 2, after the third and sixth cells.
        var groups = (digits - 1) / groupSize;
        // With Height 58, 6 digits and 1 group: 6×46 + 4×8 + 1×22 = 330 pixels.
        var intrinsicWidth = digits * Height * cellRatio + (digits - 1 - groups) * Height * gapRatio + groups * Height * groupGapRatio;
        // Layout only shrinks to fit and never stretches; at Width 400 the scale stays 1, and the
        // row is centred from x = 35.
        var scale = intrinsicWidth > Width && intrinsicWidth > 0 ? Width / intrinsicWidth : 1f;
        float width = Height * cellRatio * scale, gap = Height * gapRatio * scale, groupGap = Height * groupGapRatio * scale;
        var x = (Width - intrinsicWidth * scale) / 2f;
        var cells = new Rectangle[digits];
        for (var index = 0; index < digits; index++)
        {
            // Height - 1 keeps the bottom edge of the frame inside the client area.
            cells[index] = Rectangle.Round(new RectangleF(x, 0f, width, Height - 1));
            // The wider gap follows every GroupSize-th cell except the last.
            x += width + ((index + 1 < digits && (index + 1) % groupSize == 0) ? groupGap : gap);
        }
        return cells;
    }

    private Font? digitFont;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaletteControls.PaintParentBackground(this, g, palette.Surface);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var inputStyle = PaletteControls.InputStyle(palette, false);
        var radius = Math.Min(inputStyle.CornerRadius * this.DeviceDpi / 96f, Height / 3f);
        var line = Math.Max(1f, (float)Math.Round(this.DeviceDpi / 96f));
        var focusLine = Math.Max(2f, (float)Math.Round(2f * this.DeviceDpi / 96f));
        // The font has a minimum size of 8 pixels so very short controls stay legible.
        digitFont ??= new Font(Font.FontFamily, Math.Max(8f, Height * 0.44f), FontStyle.Bold, GraphicsUnit.Pixel);
        var cells = Cells();
        // The current slot is the first empty cell, or the last cell when the code is full; -1
        // hides the caret when unfocused or disabled.
        var current = Focused && Enabled ? Math.Min(code.Length, digits - 1) : -1;
        var digitColor = !Enabled ? palette.Muted : PaletteControls.InputText(palette, false);
        for (var index = 0; index < digits; index++)
        {
            var box = cells[index];
            var caret = index == current;
            var typed = index < code.Length;
            if (palette.ClassicRendering)
            {
                using (var fill = new SolidBrush(Enabled ? palette.Surface : palette.Raised))
                    g.FillRectangle(fill, box);
                ClassicControlPaint.Edge(g, box, this.DeviceDpi, true);
                if (failed) ThemePainter.Frame(g, box, 0, null, palette.Danger, line);
            }
            else
            {
                ThemePainter.Background(g, box, radius,
                    Enabled ? inputStyle.Background : inputStyle.DisabledBackground,
                    PaletteControls.InputBackground(palette, false, Enabled));
                if (caret && palette.Focus?.Background is { } focusBody)
                    ThemePainter.Background(g, box, radius, focusBody, palette.Selection, palette.Focus.BackgroundOpacity);
                if (caret) ThemePainter.Glow(g, box, radius, palette.Glow, this.DeviceDpi);
                // Border priority: failure first, then caret, then a typed cell in an
                // accent-tinted blend, then the plain input border.
                var border = failed ? palette.Danger
                    : caret ? palette.Accent
                    : typed ? Blend(PaletteControls.InputBorder(palette, false), palette.Accent)
                    : PaletteControls.InputBorder(palette, false);
                ThemePainter.Frame(g, box, radius, caret && !failed ? palette.Focus?.Border : null, border,
                    caret || failed ? focusLine : line);
            }
            // A full code puts the caret on the last typed cell, so that cell gets the focus frame
            // but no caret bar.
            if (typed)
                TextRenderer.DrawText(g, code[index].ToString(), digitFont, box, digitColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            else if (caret)
            {
                var barWidth = box.Width * 0.36f;
                var barHeight = focusLine;
                var barY = box.Bottom - box.Height * 0.24f;
                using var caretBar = new SolidBrush(palette.ClassicRendering ? palette.Text : palette.Accent);
                g.FillRectangle(caretBar, box.Left + (box.Width - barWidth) / 2f, barY, barWidth, barHeight);
            }
        }
        using var separator = new SolidBrush(palette.Muted);
        var dot = Math.Max(3f, Height * 0.07f);
        // Dots fall midway between the cell that ends each group and the next cell, so 6 digits in
        // groups of 3 gets one dot.
        for (var index = groupSize; index < digits; index += groupSize)
            g.FillEllipse(separator, (cells[index - 1].Right + cells[index].Left) / 2f - dot / 2f, Height / 2f - dot / 2f, dot, dot);
    }

    /// <summary>
    /// The three-argument FromArgb leaves the result fully opaque, whatever the inputs' alpha.
    /// </summary>
    private static Color Blend(Color from, Color to) =>
        Color.FromArgb((from.R + to.R) / 2, (from.G + to.G) / 2, (from.B + to.B) / 2);

    protected override AccessibleObject CreateAccessibilityInstance() => new CodeAccessibility(this);

    /// <summary>
    /// Writing Value goes through the Code setter, so it is cleaned and raises CodeChanged but
    /// never Completed.
    /// </summary>
    private sealed class CodeAccessibility(RendarenCodeBox owner) : ControlAccessibleObject(owner)
    {
        public override string? Value
        {
            get => owner.Code;
            set => owner.Code = value ?? "";
        }
    }
}
