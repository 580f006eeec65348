namespace TextForms.Presenters;

/// <summary>One row of a <see cref="PopupList"/>; <see cref="Tag"/> carries the item it stands for.</summary>
internal sealed record PopupItem(string Text, string Shortcut, bool Enabled = true, bool Checked = false,
    bool HasSubmenu = false, object? Tag = null)
{
    public static PopupItem Separator { get; } = new(string.Empty, string.Empty, false) { IsSeparator = true };
    public bool IsSeparator { get; private init; }
}
