namespace RENDAREN.UI.WinForms;

/// <summary>Immutable weighted item shown in a treemap.</summary>
public sealed record RendarenTreemapItem(string Label,double Weight,string Description,object? Tag=null);

/// <summary>Immutable layout result for a rendered treemap tile.</summary>
public sealed record RendarenTreemapTile(RendarenTreemapItem Item,RectangleF Bounds);
