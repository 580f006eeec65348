namespace RENDAREN.App;

/// <summary>
/// A stable key and its display text.
/// </summary>
internal sealed record LabeledId(string Key, string Text)
{
    public override string ToString() { return Text; }
}
