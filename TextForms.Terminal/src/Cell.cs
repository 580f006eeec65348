namespace TextForms.Terminal;

/// <summary>
/// 描画され得る一文字を表す値です。
/// </summary>
public readonly record struct Cell
{
	/// <summary>
	/// Cell を初期化します。
	/// </summary>
	/// <param name="Character">Character。</param>
	/// <param name="Style">Style。</param>
	public Cell(char Character, CellStyle Style)
	{
		this.Character = Character;
		this.Style = Style;
	}

	/// <summary>
	/// Cell を取得します。
	/// </summary>
	public char Character { get; init; }

	/// <summary>
	/// Cell を取得します。
	/// </summary>
	public CellStyle Style { get; init; }

	/// <summary>
	/// blank を取得します。
	/// </summary>
	public static Cell Blank => new(' ', default);

	/// <summary>
	/// 各要素へ分解します。
	/// </summary>
	/// <param name="Character">Character。</param>
	/// <param name="Style">Style。</param>
	public void Deconstruct(out char Character, out CellStyle Style)
	{
		Character = this.Character;
		Style = this.Style;
	}
}
