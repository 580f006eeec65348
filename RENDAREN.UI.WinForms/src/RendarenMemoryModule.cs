/*
 * Draws a memory module as a scaled board outline with side notches, an optional key notch,
 * contacts, chips and a text label. The form and technology together choose the pin count and the
 * key position. Both feed OnPaint, which sizes the board to a fixed aspect ratio inside the client
 * area. Side notches and contacts are drawn only for DIMM and SO-DIMM forms. The bottom key notch
 * appears only when the form and technology pair has a key position.
 */
using System.ComponentModel;
using TextForms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// A deterministic full-size memory board. Its left-to-right key position follows the
/// module form and the memory technology.
/// </summary>
public class RendarenMemoryModule : Control, IPaletteAware
{
	private MemoryModuleForm moduleForm;
	private MemoryModuleTechnology technology;
	private ThemePalette palette = ThemePalette.Light;
	public RendarenMemoryModule()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
			| ControlStyles.ResizeRedraw, true);
		Size = new Size(360, 82);
		TabStop = false;
		AccessibleRole = AccessibleRole.Graphic;
	}

	[DefaultValue(MemoryModuleForm.Unknown)]
	public MemoryModuleForm ModuleForm
	{
		get => moduleForm;
		set { moduleForm = value; Invalidate(); }
	}

	[DefaultValue(MemoryModuleTechnology.Unknown)]
	public MemoryModuleTechnology Technology
	{
		get => technology;
		set { technology = value; Invalidate(); }
	}

	/// <summary>
	/// Null for the Unknown or Generic form, or for an unknown technology.
	/// </summary>
	[Browsable(false)]
	public int? PinCount => (ModuleForm, Technology) switch
	{
		(MemoryModuleForm.Dimm, MemoryModuleTechnology.Ddr3) => 240,
		(MemoryModuleForm.Dimm, MemoryModuleTechnology.Ddr4 or MemoryModuleTechnology.Ddr5) => 288,
		(MemoryModuleForm.SoDimm, MemoryModuleTechnology.Ddr3) => 204,
		(MemoryModuleForm.SoDimm, MemoryModuleTechnology.Ddr4) => 260,
		(MemoryModuleForm.SoDimm, MemoryModuleTechnology.Ddr5) => 262,
		_ => null,
	};

	/// <summary>
	/// The notch centre, as a fraction of the board width from the left edge. Null means no notch
	/// is cut.
	/// </summary>
	internal float? KeyPosition => (ModuleForm, Technology) switch
	{
		(MemoryModuleForm.Dimm, MemoryModuleTechnology.Ddr3) => 0.41019872f,
		(MemoryModuleForm.Dimm, MemoryModuleTechnology.Ddr4) => 0.54180723f,
		(MemoryModuleForm.Dimm, MemoryModuleTechnology.Ddr5) => 0.51068616f,
		(MemoryModuleForm.SoDimm, MemoryModuleTechnology.Ddr3) => 0.3668639f,
		(MemoryModuleForm.SoDimm, MemoryModuleTechnology.Ddr4) => 0.43534482f,
		(MemoryModuleForm.SoDimm, MemoryModuleTechnology.Ddr5) => 0.48204023f,
		_ => null,
	};

	public void ApplyPalette(ThemePalette palette)
	{
		this.palette = palette;
		BackColor = palette.Surface;
		ForeColor = palette.Text;
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if(ClientSize.Width < 12 || ClientSize.Height < 12) return;
		var g = e.Graphics;
		var colors = palette.ResolveDevicePanel();
		// The margin is 3 logical units, but no more than an eighth of the smaller side, so tiny
		// controls keep room for the board.
		var margin = Math.Min(this.LogicalToDeviceUnits(3), Math.Min(Width, Height) / 8f);
		var boardWidth = ClientSize.Width - margin * 2f;
		var aspect = ModuleForm == MemoryModuleForm.SoDimm ? 2.32f : 4.27f;
		// The height is limited by both the client height and the width at this aspect ratio, and
		// the width is then recomputed from it. For example, at 360×82 and 96 DPI: boardWidth is
		// 354, the height is min(76, 82.9) = 76, and the width becomes 324.5.
		var boardHeight = Math.Min(ClientSize.Height - margin * 2f, boardWidth / aspect);
		boardWidth = boardHeight * aspect;
		var board = new RectangleF((ClientSize.Width - boardWidth) / 2f, (ClientSize.Height - boardHeight) / 2f,
			boardWidth, boardHeight);
		var contactHeight = boardHeight * .14f;
		var pinWidth = Math.Max(this.LogicalToDeviceUnits(2), boardWidth * .012f);
		var keyCenter = board.Left + boardWidth * (KeyPosition ?? .5f);
		var contactTop = board.Bottom - contactHeight * 1.7f;
		var keyWidth = Math.Max(1, boardHeight * .065f);
		// Only DIMM and SO-DIMM boards get side notches and contacts.
		var key = ModuleForm is MemoryModuleForm.Dimm or MemoryModuleForm.SoDimm;
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		using var board2D = new System.Drawing.Drawing2D.GraphicsPath();
		// The outline goes clockwise: the top edge, the right edge with its notch, the bottom edge
		// from right to left with the key slot, then the left edge with its notch.
		var outline = new List<PointF> { new(board.Left, board.Top), new(board.Right, board.Top) };
		if(key) outline.AddRange(new[]
		{
			new PointF(board.Right, board.Top + boardHeight * .50f),
			new PointF(board.Right - keyWidth, board.Top + boardHeight * .50f),
			new PointF(board.Right - keyWidth, board.Top + boardHeight * .64f),
			new PointF(board.Right, board.Top + boardHeight * .64f),
		});
		outline.Add(new PointF(board.Right, board.Bottom));
		// The key slot is pinWidth wide and rises to contactTop, which is above the contact strip.
		if(KeyPosition is not null) outline.AddRange(new[]
		{
			new PointF(keyCenter + pinWidth / 2f, board.Bottom),
			new PointF(keyCenter + pinWidth / 2f, contactTop),
			new PointF(keyCenter - pinWidth / 2f, contactTop),
			new PointF(keyCenter - pinWidth / 2f, board.Bottom),
		});
		outline.Add(new PointF(board.Left, board.Bottom));
		if(key) outline.AddRange(new[]
		{
			new PointF(board.Left, board.Top + boardHeight * .64f),
			new PointF(board.Left + keyWidth, board.Top + boardHeight * .64f),
			new PointF(board.Left + keyWidth, board.Top + boardHeight * .50f),
			new PointF(board.Left, board.Top + boardHeight * .50f),
		});
		board2D.AddPolygon(outline.ToArray());
		using var surface = new System.Drawing.Drawing2D.LinearGradientBrush(board, colors.Top, colors.Bottom, 90f);
		using var boardBorder = new Pen(colors.Border, Math.Max(1, this.LogicalToDeviceUnits(1)));
		g.FillPath(surface, board2D);
		g.DrawPath(boardBorder, board2D);
		if(key)
		{
			// Each row shows half the pins, or 48 when the pin count is unknown. It is capped at
			// one contact per 3 logical units and kept at 2 or more. For example, DDR4 DIMM gives
			// 144, which is capped to 108 on a 324.5 pixel board.
			var pinCount = Math.Min((PinCount ?? 96) / 2, Math.Max(2, (int)(boardWidth / this.LogicalToDeviceUnits(3))));
			var contactLeft = board.Left + boardWidth * .025f;
			var contactRight = board.Right - boardWidth * .025f;
			// Contacts are split in proportion to where the key falls within the contact span. The
			// clamp keeps at least one contact on each side.
			var leftPins = Math.Clamp((int)Math.Round(pinCount * (keyCenter - contactLeft) / (contactRight - contactLeft)),
				1, pinCount - 1);
			using var contact = new SolidBrush(colors.Highlight);
			// Contacts are spread evenly from start to end, and each covers 65% of its pitch.
			void DrawContacts(float start, float end, int number)
			{
				var pitch = (end - start) / number;
				if(pitch <= 0) return;
				for(var pin = 0; pin < number; pin++)
					g.FillRectangle(contact, start + pin * pitch, board.Bottom - contactHeight, Math.Max(.5f, pitch * .65f), contactHeight - 1);
			}
			// Antialiasing is switched off so the thin contacts stay crisp rather than blurred.
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
			if(KeyPosition is not null)
			{
				DrawContacts(contactLeft, keyCenter - pinWidth / 2f - 1, leftPins);
				DrawContacts(keyCenter + pinWidth / 2f + 1, contactRight, pinCount - leftPins);
			}
			else DrawContacts(contactLeft, contactRight, pinCount);
		}
		// The chips share 88% of the board width after the 1.8% gaps between them, starting 6% in
		// from the left.
		var chipCount = ModuleForm == MemoryModuleForm.SoDimm ? 4 : 8;
		var gap = boardWidth * .018f;
		var chipWidth = (boardWidth * .88f - gap * (chipCount - 1)) / chipCount;
		using var chip = new SolidBrush(colors.Bottom);
		using var chipBorder = new Pen(colors.Muted);
		for(var i = 0; i < chipCount; i++)
		{
			var rect = new RectangleF(board.Left + boardWidth * .06f + i * (chipWidth + gap),
				board.Top + boardHeight * .37f, chipWidth, boardHeight * .37f);
			g.FillRectangle(chip, rect);
			g.DrawRectangle(chipBorder, rect.X, rect.Y, rect.Width, rect.Height);
		}
		// The label band spans the top 3% to 33% of the board, above the chips.
		var label = Rectangle.Round(new RectangleF(board.Left + boardWidth * .06f, board.Top + boardHeight * .03f,
			boardWidth * .88f, boardHeight * .30f));
		TextRenderer.DrawText(g, Text, Font, label, colors.Text,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
			| TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
	}

	/// <summary>
	/// Text is drawn on the board, so a text change must repaint.
	/// </summary>
	protected override void OnTextChanged(EventArgs e)
	{
		base.OnTextChanged(e);
		Invalidate();
	}
}
