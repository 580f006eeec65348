namespace TextForms.Terminal;

/// <summary>
/// 描画修飾を表します。
/// </summary>
public record struct CellStyle
{
	/// <summary>
	/// CellStyle を初期化します。
	/// </summary>
	/// <param name="Foreground">色分け情報。</param>
	/// <param name="Background">色分け情報。</param>
	/// <param name="Attributes">属性情報。</param>
	public CellStyle(TerminalColor Foreground, TerminalColor Background, TextAttributes Attributes = TextAttributes.None)
	{
		this.Foreground = Foreground;
		this.Background = Background;
		this.Attributes = Attributes;
	}

	/// <summary>
	/// CellStyle を取得します。
	/// </summary>
	public TerminalColor Foreground { get; set; }

	/// <summary>
	/// CellStyle を取得します。
	/// </summary>
	public TerminalColor Background { get; set; }

	/// <summary>
	/// CellStyle を取得します。
	/// </summary>
	public TextAttributes Attributes { get; set; }

	/// <summary>
	/// 各要素へ分解します。
	/// </summary>
	/// <param name="Foreground">色分け情報。</param>
	/// <param name="Background">色分け情報。</param>
	/// <param name="Attributes">属性情報。</param>
	public void Deconstruct(out TerminalColor Foreground, out TerminalColor Background, out TextAttributes Attributes)
	{
		Foreground = this.Foreground;
		Background = this.Background;
		Attributes = this.Attributes;
	}
}
