namespace TextForms.Presenters;

/// <summary>The edge a terminal popup list grows from.</summary>
internal enum PopupPlacement
{
    /// <summary>Directly below the arena (DropDownList under its row, context menu).</summary>
    Below,

    /// <summary>Directly to the right of the arena (MenuStrip submenu).</summary>
    Right,
}
