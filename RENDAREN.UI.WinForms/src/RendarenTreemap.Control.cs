/*
 * Lays out weighted items as a treemap of nested rectangles and lets the user select and activate
 * them with mouse and keyboard. Assigning Items or resizing recomputes the tile list through
 * LayoutItems. Paint, hit-testing and arrow navigation all read that tile list. Selected and
 * hovered items are compared by reference. Selection changes raise SelectionChanged, and Enter or
 * a left double-click with a selection raises ItemActivated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Theming;
namespace RENDAREN.UI.WinForms;
/// <summary>Native treemap with theme-owned paint and activation.</summary>
public class RendarenTreemap : Control, IPaletteAware
{
    private IReadOnlyList<RendarenTreemapItem> items = Array.Empty<RendarenTreemapItem>();
    /// <summary>
    /// Tiles are kept in descending weight order, in client coordinates.
    /// </summary>
    private IReadOnlyList<RendarenTreemapTile> tiles = [];
    /// <summary>
    /// hot is the item under the pointer, so the tooltip is only reset when the pointer moves onto
    /// a different tile.
    /// </summary>
    private RendarenTreemapItem? selected,hot;private ThemePalette palette=ThemePalette.Light;
    private readonly ToolTip tooltip=new();
    public RendarenTreemap(){SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable,true);TabStop=true;AccessibleRole=AccessibleRole.List;Size=new(400,240);}
    internal ThemePalette Palette=>palette;
    /// <summary>
    /// Only raises ItemActivated when something is selected, so Enter with no selection does
    /// nothing.
    /// </summary>
    public event EventHandler? SelectionChanged,ItemActivated;internal void ActivateItem(){if(selected is not null)ItemActivated?.Invoke(this,EventArgs.Empty);}
    /// <summary>Items whose two-dimensional size encodes their weight.</summary>
    [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<RendarenTreemapItem> Items{get=>items;set{items=value??Array.Empty<RendarenTreemapItem>();SelectedItem=null;hot=null;tooltip.SetToolTip(this,null);Rebuild();}}
    /// <summary>The selected item; labels are not required to identify it.</summary>
    [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RendarenTreemapItem? SelectedItem{get=>selected;set{if(ReferenceEquals(selected,value))return;selected=value;AccessibleDescription=value?.Description;Invalidate();SelectionChanged?.Invoke(this,EventArgs.Empty);}}
    /// <summary>
    /// Keeps the palette for OnPaint and copies its surface and text colors onto BackColor and
    /// ForeColor.
    /// </summary>
    public void ApplyPalette(ThemePalette value){palette=value;BackColor=value.Surface;ForeColor=value.Text;Invalidate();}
    protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);Rebuild();}
    /// <summary>
    /// Tiles are laid out in ClientRectangle, so layout must rerun whenever the size or the item
    /// list changes.
    /// </summary>
    private void Rebuild(){tiles=LayoutItems(items,ClientRectangle);Invalidate();}
    /// <summary>Exact-area layout that splits the weight-ordered items into balanced halves.</summary>
    public static IReadOnlyList<RendarenTreemapTile> LayoutItems(IEnumerable<RendarenTreemapItem> source,RectangleF bounds){var ordered=source.Where(i=>i.Weight>0&&double.IsFinite(i.Weight)).OrderByDescending(i=>i.Weight).ToArray();var result=new List<RendarenTreemapTile>();if(bounds.Width<=0||bounds.Height<=0||ordered.Length==0)return result;double largest=ordered[0].Weight;
        var prefix=new double[ordered.Length+1];
        void Split(int first,int end,RectangleF area){
            // Moves k to the first cut whose left part reaches half the range's weight. k stays
            // within first+1..end-1, so both halves keep at least one item. Example: normalized
            // weights 1, .75, .5, .25 give a sum of 2.5 and a half of 1.25, and k stops at 2 with
            // a left part of 1.75.
            if(end-first==1){result.Add(new(ordered[first],area));return;}double sum=prefix[end]-prefix[first];int k=first+1;while(k<end-1&&prefix[k]-prefix[first]<sum/2)k++;
            // Steps back one cut when the earlier cut is nearer half. In the example, cut 1 is .25
            // off and cut 2 is .5 off, so k becomes 1 and f is 1/2.5 = .4.
            if(k>first+1&&Math.Abs(prefix[k-1]-prefix[first]-sum/2)<Math.Abs(prefix[k]-prefix[first]-sum/2))k--;
            float f=sum>0?(float)((prefix[k]-prefix[first])/sum):.5f;
            // Cuts across the longer side, and the left or top part gets fraction f of that side.
            if(area.Width>=area.Height){float width=area.Width*f;Split(first,k,new(area.X,area.Y,width,area.Height));Split(k,end,new(area.X+width,area.Y,area.Width-width,area.Height));}else{float height=area.Height*f;Split(first,k,new(area.X,area.Y,area.Width,height));Split(k,end,new(area.X,area.Y+height,area.Width,area.Height-height));}
        }
        // Each weight is divided by the largest, so every prefix sum is at most the item count
        // while the area ratios stay unchanged.
        for(int i=0;i<ordered.Length;i++)prefix[i+1]=prefix[i]+ordered[i].Weight/largest;Split(0,ordered.Length,bounds);return result;
    }
    /// <summary>
    /// Tiles under 2 pixels are skipped, and the rest are inset by 1 to leave gaps. Fill cycles
    /// through the blends .25, .37, .49, .61 and .73, counted over drawn tiles only. A label is
    /// drawn only on a tile wider than 45 and taller than the font height plus 8.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(palette.Surface);int count=0;foreach(var tile in tiles){var r=Rectangle.Round(tile.Bounds);if(r.Width<2||r.Height<2)continue;r.Inflate(-1,-1);float weight=.25f+(count++%5)*.12f;Color c=Blend(palette.Raised,palette.Accent,weight);using var b=new SolidBrush(c);e.Graphics.FillRectangle(b,r);if(ReferenceEquals(tile.Item,selected)){using var pen=new Pen(palette.Text,2);e.Graphics.DrawRectangle(pen,r.X+1,r.Y+1,Math.Max(0,r.Width-2),Math.Max(0,r.Height-2));}if(r.Width>45&&r.Height>Font.Height+8){r.Inflate(-5,-4);TextRenderer.DrawText(e.Graphics,tile.Item.Label,Font,r,RendarenButton.ContrastText(c),TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);}}if(Focused)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-2,-2),palette.Text,palette.Surface);}
    /// <summary>
    /// Mixes each channel linearly and always gives an opaque color. For example, weight .25
    /// between channel values 0 and 200 gives 50.
    /// </summary>
    private static Color Blend(Color a,Color b,float weight)=>Color.FromArgb((int)(a.R+(b.R-a.R)*weight),(int)(a.G+(b.G-a.G)*weight),(int)(a.B+(b.B-a.B)*weight));
    protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);var item=tiles.FirstOrDefault(t=>t.Bounds.Contains(e.Location))?.Item;if(ReferenceEquals(item,hot))return;hot=item;tooltip.SetToolTip(this,item?.Description);}
    /// <summary>
    /// A click outside every tile sets SelectedItem to null, which clears the selection.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button!=MouseButtons.Left)return;Focus();SelectedItem=tiles.FirstOrDefault(t=>t.Bounds.Contains(e.Location))?.Item;}
    protected override void OnMouseDoubleClick(MouseEventArgs e){base.OnMouseDoubleClick(e);if(e.Button==MouseButtons.Left&&selected is not null)ItemActivated?.Invoke(this,EventArgs.Empty);}
    /// <summary>
    /// Without this, arrow keys would move focus to another control instead of reaching OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData){var key=keyData&Keys.KeyCode;return key is Keys.Left or Keys.Right or Keys.Up or Keys.Down||base.IsInputKey(keyData);}    
    /// <summary>
    /// Arrows step through tiles in weight order, clamped at both ends. With no selection, current
    /// is -1, so any arrow selects the first tile.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Enter){ActivateItem();e.Handled=true;}if(e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down&&tiles.Count>0){int current=tiles.ToList().FindIndex(t=>ReferenceEquals(t.Item,selected));int delta=e.KeyCode is Keys.Left or Keys.Up?-1:1;SelectedItem=tiles[Math.Clamp(current+delta,0,tiles.Count-1)].Item;e.Handled=true;}}
    protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
    protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
    /// <summary>
    /// The tooltip belongs to this control and is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)tooltip.Dispose();base.Dispose(disposing);}
}
