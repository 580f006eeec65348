using System.Drawing;

namespace TextForms.Terminal;

/// <summary>
/// 画面バッファの矩形領域へクリップ付きで描画するビューです。
/// </summary>
public readonly struct Canvas
{
	private readonly ScreenBuffer _buffer;

	/// <summary>
	/// Canvas を初期化します。
	/// </summary>
	/// <param name="buffer">buffer。</param>
	public Canvas(ScreenBuffer buffer)
		: this(buffer, Point.Empty, buffer.Size, new Rectangle(Point.Empty, buffer.Size))
	{
	}

	private Canvas(ScreenBuffer buffer, Point origin, Size size, Rectangle clip)
	{
		_buffer = buffer;
		Origin = origin;
		Size = size;
		Clip = clip;
	}

	/// <summary>
	/// Canvas を取得します。
	/// </summary>
	public Point Origin { get; }

	/// <summary>
	/// Canvas を取得します。
	/// </summary>
	public Size Size { get; }

	/// <summary>
	/// クリップ領域を取得します。
	/// </summary>
	public Rectangle Clip { get; }

	/// <summary>
	/// bounds を返します。
	/// </summary>
	public Rectangle Bounds => new Rectangle(Point.Empty, Size);

	/// <summary>
	/// サブビューを作成します。
	/// </summary>
	/// <param name="local">local。</param>
	public Canvas Slice(Rectangle local)
	{
		Rectangle screen = new Rectangle(Origin.X + local.X, Origin.Y + local.Y, local.Width, local.Height);
		return new Canvas(_buffer, screen.Location, screen.Size, Rectangle.Intersect(Clip, screen));
	}

	/// <summary>
	/// 局所座標を基準座標へ変換します。
	/// </summary>
	/// <param name="local">local。</param>
	public Point ToScreen(Point local) => new Point(Origin.X + local.X, Origin.Y + local.Y);

	/// <summary>
	/// position が Visible か判定します。
	/// </summary>
	/// <param name="local">local。</param>
	public bool IsVisible(Point local) => Clip.Contains(ToScreen(local));

	/// <summary>
	/// Set を実行します。
	/// </summary>
	/// <param name="x">視覚寸法。</param>
	/// <param name="y">視覚寸法。</param>
	/// <param name="character">character。</param>
	/// <param name="style">視覚スタイル。</param>
	public void Set(int x, int y, char character, CellStyle style)
	{
		int screenX = Origin.X + x;
		int screenY = Origin.Y + y;
		if (!Clip.Contains(screenX, screenY)) return;
		_buffer.Set(screenX, screenY, new Cell(character, style));
	}

	/// <summary>
	/// Fill を実行します。
	/// </summary>
	/// <param name="character">character。</param>
	/// <param name="style">視覚スタイル。</param>
	public void Fill(char character, CellStyle style) => Fill(Bounds, character, style);

	/// <summary>
	/// Fill を実行します。
	/// </summary>
	/// <param name="local">local。</param>
	/// <param name="character">character。</param>
	/// <param name="style">視覚スタイル。</param>
	public void Fill(Rectangle local, char character, CellStyle style)
	{
		Rectangle screen = Rectangle.Intersect(Clip, new Rectangle(Origin.X + local.X, Origin.Y + local.Y, local.Width, local.Height));
		Cell cell = new(character, style);
		for (int y = screen.Top; y < screen.Bottom; y++)
		{
			for (int x = screen.Left; x < screen.Right; x++) _buffer.Set(x, y, cell);
		}
	}

	/// <summary>
	/// テキスト を描画します。
	/// </summary>
	/// <param name="x">視覚寸法。</param>
	/// <param name="y">視覚寸法。</param>
	/// <param name="text">テキスト。</param>
	/// <param name="style">視覚スタイル。</param>
	public void DrawText(int x, int y, ReadOnlySpan<char> text, CellStyle style)
	{
		for (int i = 0; i < text.Length; i++) Set(x + i, y, text[i], style);
	}

	/// <summary>
	/// ボックス境界 を描画します。
	/// </summary>
	/// <param name="local">local。</param>
	/// <param name="box">ボックス境界。</param>
	/// <param name="style">視覚スタイル。</param>
	public void DrawBox(Rectangle local, BoxStyle box, CellStyle style)
		=> DrawBox(local, box, style, style);

	/// <summary>
	/// ボックス境界 を描画します。
	/// </summary>
	/// <param name="local">local。</param>
	/// <param name="box">ボックス境界。</param>
	/// <param name="topLeft">上辺・左辺の視覚スタイル。</param>
	/// <param name="bottomRight">下辺・右辺の視覚スタイル。</param>
	public void DrawBox(Rectangle local, BoxStyle box, CellStyle topLeft, CellStyle bottomRight)
	{
		if (local.Width < 2 || local.Height < 2) return;
		(char horizontal, char vertical, char topLeftCorner, char topRightCorner,
		char bottomLeftCorner, char bottomRightCorner) = GetBoxCharacters(box);
		int right = local.Right - 1;
		int bottom = local.Bottom - 1;
		for (int x = local.Left + 1; x < right; x++)
		{
			Set(x, local.Top, horizontal, topLeft);
			Set(x, bottom, horizontal, bottomRight);
		}

		for (int y = local.Top + 1; y < bottom; y++)
		{
			Set(local.Left, y, vertical, topLeft);
			Set(right, y, vertical, bottomRight);
		}

		Set(local.Left, local.Top, topLeftCorner, topLeft);
		Set(local.Left, bottom, bottomLeftCorner, topLeft);
		Set(right, local.Top, topRightCorner, bottomRight);
		Set(right, bottom, bottomRightCorner, bottomRight);
	}

	/// <summary>
	/// 背景視覚属性 を描画します。
	/// </summary>
	/// <param name="local">local。</param>
	/// <param name="style">視覚スタイル。</param>
	public void Shade(Rectangle local, CellStyle style)
	{
		Rectangle screen = Rectangle.Intersect(Clip, new Rectangle(Origin.X + local.X, Origin.Y + local.Y, local.Width, local.Height));
		for (int y = screen.Top; y < screen.Bottom; y++)
		{
			for (int x = screen.Left; x < screen.Right; x++)
				_buffer.Set(x, y, new Cell(_buffer[x, y].Character, style));
		}
	}

	/// <summary>
	/// ボックス 文字 を返します。
	/// </summary>
	/// <param name="box">ボックス境界。</param>
	public static (char horizontal, char vertical, char topLeft, char topRight, char bottomLeft, char bottomRight)
		GetBoxCharacters(BoxStyle box) => box switch
		{
			BoxStyle.Double => ('═', '║', '╔', '╗', '╚', '╝'),
			BoxStyle.Rounded => ('─', '│', '╭', '╮', '╰', '╯'),
			BoxStyle.Heavy => ('━', '┃', '┏', '┓', '┗', '┛'),
			_ => ('─', '│', '┌', '┐', '└', '┘')
		};
}
