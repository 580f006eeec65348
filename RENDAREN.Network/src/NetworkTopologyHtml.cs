/*
 * Builds one standalone HTML page that shows a topology report as an SVG tree next to a searchable
 * details panel. Render gets box positions from TopologyExportLayout and draws every
 * parent-to-child edge first. It then draws every node box and writes a details block for each
 * box, where the box link's fragment and the block's id are the same box key. The markup goes into
 * a raw-string template together with the Css and Script constants, so the page loads no external
 * files. LinkText gives the same uplink description to edge tooltips, edge labels and the details
 * panel.
 */
using RENDAREN.DataProcessing;
using RENDAREN.Theming;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;

namespace RENDAREN.Network;

/// <summary>Dependency-free HTML view that follows the shared topology tree layout.</summary>
public static class NetworkTopologyHtml {
    /// <summary>
    /// Every piece of report text goes through this before it enters element content or an
    /// attribute; null becomes an empty string.
    /// </summary>
    private static string H(string? text) => HtmlEncoder.Default.Encode(text ?? "");
    /// <summary>
    /// Writes only red, green and blue as #RRGGBB, so any alpha in a palette color is dropped.
    /// </summary>
    private static string Hex(System.Drawing.Color color)
        => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    /// <summary>
    /// Null or empty text gives "". Text longer than limit keeps limit - 1 characters plus an
    /// ellipsis, so the result is never longer than limit: a 30-character name with limit 23
    /// becomes 22 characters and "…".
    /// </summary>
    private static string Short(string? text, int limit) => text == null || text.Length <= 0 ? "" : text.Length > limit ? text[..(limit - 1)] + "…" : text;

    /// <summary>Renders one exported topology tree to a self-contained HTML page.</summary>
    public static string Render(TopologyReport data, ThemePalette? theme = null) {
        // When no theme is passed, the light palette is used.
        ThemePalette palette = theme ?? ThemePalette.Light;
        IReadOnlyList<ExportBox> boxes = TopologyExportLayout.Build(data.Topology);
        // The canvas size is the farthest box edge plus a 24-pixel margin, with a minimum of 400
        // by 120. A rightmost box ending at 980 gives a width of 1004, and an empty layout gives
        // exactly 400 by 120.
        int width = Math.Max(400, (boxes.Select(b => b.Bounds.Right + 24)).DefaultIfEmpty(400).Max());
        int height = Math.Max(120, (boxes.Select(b => b.Bounds.Bottom + 24)).DefaultIfEmpty(120).Max());
        // edges gets the edge paths and later the node boxes too. SVG paints in document order, so
        // the boxes cover the lines. details collects the side panel blocks.
        StringBuilder edges = new(), details = new();
        // Box keys must be unique, because ToDictionary throws on a duplicate. The edge and
        // details lookups below index this map by parent key and expect that entry to exist.
        Dictionary<string, ExportBox> byKey = boxes.ToDictionary(b => b.Key);
        foreach (ExportBox box in TopologyExportLayout.Edges(boxes)) {
            System.Drawing.Rectangle parent = byKey[box.Parent].Bounds, child = box.Bounds;
            TopologyLink? link = box.Node.Uplink;
            // A Problem link uses Danger, then a Notice link uses Warning, then a positive speed
            // picks a speed color. Anything else, including a missing uplink, is muted.
            System.Drawing.Color color = link?.Level == TopologyLevel.Problem ? palette.Danger : link?.Level == TopologyLevel.Notice ? palette.Warning : link?.SpeedMbps > 0 ? TopologyColors.SpeedColor(palette, link.SpeedMbps) : palette.Muted;
            // When a link is both inferred and wireless, inferred wins, matching the legend's
            // patterns.
            string dash = link?.Inferred == true ? "3 6" : link?.Wireless == true ? "8 5" : "none";
            // x and childX are the horizontal centers of the parent and the child; middle is the
            // vertical halfway point where a normal elbow turns.
            int x = parent.X + parent.Width / 2, childX = child.X + child.Width / 2, middle = (parent.Bottom + child.Top) / 2;
            // An edge whose node is not the same object stored under its key in the layout is
            // drawn as a side route instead of a downward elbow.
            bool sibling = !ReferenceEquals(box.Node, byKey[box.Key].Node);
            // The child's center compared with the canvas center picks which outer margin a side
            // route runs along; sideX sits 12 pixels inside that edge.
            bool left = child.X + child.Width / 2 < width / 2;
            int sideX = left ? 12 : width - 12;
            if (sibling) {
                // A side route enters the child from its nearer side instead of at its center.
                childX = left ? child.Left : child.Right;
            }
            // Side routes end at the child's vertical middle, and normal edges end at its top.
            int middleY = sibling ? child.Y + child.Height / 2 : child.Top;
            // A side route goes down 24 pixels, across to the margin, along to the child's middle,
            // then across into it. A normal route goes down to the midpoint, across, then down to
            // the child's top.
            string path = sibling
                ? $"M{x} {parent.Bottom} V{parent.Bottom + 24} H{sideX} V{middleY} H{childX}"
                : $"M{x} {parent.Bottom} V{middle} H{childX} V{child.Top}";
            string text = LinkText(link);
            // The full link text goes into the tooltip title, while the visible label below is cut
            // to 52 characters.
            edges.Append($"<path class=\"edge\" d=\"{path}\" stroke=\"{Hex(color)}\" stroke-dasharray=\"{dash}\"><title>{H(text)}</title></path>");
            if (text.Length > 0) {
                // Side-route labels sit 16 pixels below the parent near the margin. On the right
                // side they are anchored at their end, so they grow leftward. Normal labels sit 8
                // pixels right of the vertical segment and 7 pixels above the elbow.
                edges.Append($"<text class=\"edge-label\" x=\"{(sibling ? (left ? sideX + 8 : sideX - 8) : childX + 8)}\" y=\"{(sibling ? parent.Bottom + 16 : middle - 7)}\" text-anchor=\"{(sibling && !left ? "end" : "start")}\">{H(Short(text, 52))}</text>");
            }
        }
        foreach (ExportBox container in boxes) {
            TopologyNodeDto node = container.Node;
            System.Drawing.Rectangle box = container.Bounds;
            // The search string joins the name, the subtitle and every fact label and value. The
            // page script matches terms against it as a lowercase substring.
            string search = node.Name + " " + node.Subtitle + " " + string.Join(" ", node.Facts.Select(f => f.Label + " " + f.Value));
            // Only the Problem and Notice levels get the danger and warning outlines; every other
            // level gets the plain border.
            string stroke = node.Level == "Problem" ? Hex(palette.Danger) : node.Level == "Notice" ? Hex(palette.Warning) : Hex(palette.Border);
            string kind = node.Kind;
            // A Segment counts as a group when none of its children has children of its own, which
            // is also true for a Segment with no children. Groups get the flatter group fill and
            // no subtitle line.
            bool group = node.Kind == "Segment" && node.Children.All(c => c.Children.Count == 0);
            // The href fragment and data-key both equal the details block's id, and the script
            // uses this to pair a box with its block. The corner radius is clamped to 0–24. Names
            // are cut to 23 characters in boxes narrower than 200 pixels and to 32 otherwise;
            // subtitles are cut to 26 or 36.
            edges.Append($"<a class=\"node{(group ? " group" : "")}\" href=\"#{container.Key}\" data-key=\"{container.Key}\" data-name=\"{H(node.Name)}\" data-search=\"{H(search)}\"><title>{H(node.Name + " · " + node.Subtitle)}</title>" +
                $"<rect x=\"{box.X}\" y=\"{box.Y}\" width=\"{box.Width}\" height=\"{box.Height}\" rx=\"{Math.Clamp(palette.CornerRadius, 0, 24)}\" stroke=\"{stroke}\"/>" +
                $"<text class=\"kind\" x=\"{box.X + 12}\" y=\"{box.Y + 17}\">{H(kind)}</text>" +
                $"<text class=\"name\" x=\"{box.X + 12}\" y=\"{box.Y + 36}\">{H(Short(node.Name, box.Width < 200 ? 23 : 32))}</text>" +
                (group ? "" : $"<text class=\"subtitle\" x=\"{box.X + 12}\" y=\"{box.Y + 54}\">{H(Short(node.Subtitle, box.Width < 200 ? 26 : 36))}</text>") + "</a>");
            details.Append($"<details id=\"{container.Key}\" data-search=\"{H(search)}\"><summary>{H(node.Name)} <small>{H(kind)}</small></summary>");
            if (!string.IsNullOrEmpty(node.Subtitle))
                details.Append($"<p>{H(node.Subtitle)}</p>");
            // The layout parent is listed first, together with the node's own uplink text.
            if (container.Parent != null)
                details.Append($"<p><strong>{H(DiscoveryStrings.Html_Parent)}:</strong> {H(byKey[container.Parent].Node.Name)}<br>{H(LinkText(node.Uplink))}</p>");
            foreach (TopologyConnection connection in node.Connections) {
                // Extra connections are matched by node id through a linear search over all boxes.
                // A connection whose parent has no box is skipped.
                ExportBox? parent = boxes.FirstOrDefault(b => b.Node.Id == connection.Parent);
                if (parent != null)
                    details.Append($"<p><strong>{H(DiscoveryStrings.Html_Parent)}:</strong> {H(parent.Node.Name)}<br>{H(LinkText(connection.Uplink))}</p>");
            }
            foreach (string note in node.Notes)
                details.Append($"<p class=\"note\">{H(note)}</p>");
            // Every node gets a definition list, even when it has no facts.
            details.Append("<dl>");
            foreach (TopologyFact fact in node.Facts)
                details.Append($"<dt>{H(fact.Label)}</dt><dd>{H(fact.Value)}</dd>");
            details.Append("</dl></details>");
        }
        // The capture time is converted to local time and formatted with the current culture's
        // short date and time pattern.
        string captured = data.Computer + " · " + data.CapturedAt.ToLocalTime().ToString("g");
        // A null source list is treated as empty.
        string statuses = string.Join(" · ", (data.Sources ?? []).Select(s => s.Title + ": " + s.Detail));
        // In a $$ raw string, single braces in the inline style stay literal and only double
        // braces interpolate. The content security policy blocks every external load and allows
        // only the inline style and script, so the saved page runs offline. The count output
        // starts at the box total, and the script replaces it with "matches / total". The
        // empty-tree message appears only when the layout produced no boxes.
        return $$"""
<!doctype html>
<html lang="{{H(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)}}"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'">
<title>{{H(DiscoveryStrings.Html_Title)}} · {{H(data.Computer)}}</title>
<style>:root { color-scheme: {{(palette.IsDark ? "dark" : "light")}}; --canvas: {{Hex(palette.Canvas)}}; --surface: {{Hex(palette.Surface)}}; --raised: {{Hex(palette.Raised)}}; --text: {{Hex(palette.Text)}}; --muted: {{Hex(palette.Muted)}}; --border: {{Hex(palette.Border)}}; --accent: {{Hex(palette.Accent)}}; }
{{Css}}</style></head><body>
<header><span class="brand">RENDAREN.Network</span><h1>{{H(DiscoveryStrings.Html_Title)}}</h1><p>{{H(captured)}}</p><p>{{H(statuses)}}</p></header>
<nav aria-label="{{H(DiscoveryStrings.Html_Title)}}"><label>{{H(DiscoveryStrings.Html_Search)}} <input id="search" type="search"></label>
<label>{{H(DiscoveryStrings.Html_Zoom)}} <input id="zoom" type="range" min="1" max="200" value="100"></label>
<button id="fit">{{H(DiscoveryStrings.Html_Fit)}}</button><button id="reset">100 %</button><button id="print">{{H(DiscoveryStrings.Html_Print)}}</button><output id="count">{{boxes.Count}}</output></nav>
<p class="legend"><span>━ {{H(DiscoveryStrings.Html_Confirmed)}}</span><span>┄ {{H(DiscoveryStrings.Html_Wireless)}}</span><span>┈ {{H(DiscoveryStrings.Html_Inferred)}}</span></p>
<main><div class="map" id="map"><svg xmlns="http://www.w3.org/2000/svg" role="img" aria-label="{{H(DiscoveryStrings.Html_Title)}}" width="{{width}}" height="{{height}}" viewBox="0 0 {{width}} {{height}}" data-width="{{width}}" data-height="{{height}}">{{edges}}</svg></div>
<aside><label>{{H(DiscoveryStrings.Html_Search)}} <input id="device-search" type="search"></label>
<div class="result-tools"><button id="previous" aria-label="{{H(DiscoveryStrings.Html_Previous)}}">←</button><output id="position"></output><button id="next" aria-label="{{H(DiscoveryStrings.Html_Next)}}">→</button></div>
<div id="results" role="list" aria-label="{{H(DiscoveryStrings.Html_Search)}}"></div>
<h2>{{H(DiscoveryStrings.Html_Details)}}</h2><p id="hint">{{H(DiscoveryStrings.Html_Help)}}</p><div class="details">{{details}}</div></aside>
{{(boxes.Count == 0 ? "<p>" + H(DiscoveryStrings.Html_Empty) + "</p>" : "")}}
</main><footer>{{H(DiscoveryStrings.Html_Offline)}}</footer><script>{{Script}}</script></body></html>
""";
    }

    /// <summary>
    /// The kind label comes first (inferred, else wireless, else confirmed). It is followed by the
    /// port, remote port, speed, signal percentage, detail and note; null or blank parts are
    /// dropped and the rest are joined with " · ". A null link gives "". A wireless link with
    /// signal 80 and nothing else reads as the wireless label, then " · 80 %".
    /// </summary>
    private static string LinkText(TopologyLink? link) => link == null ? ""
        : string.Join(" · ", new[] {
            (link.Inferred ? DiscoveryStrings.Html_Inferred : link.Wireless ? DiscoveryStrings.Html_Wireless : DiscoveryStrings.Html_Confirmed),
            link.Port, link.RemotePort,
            link.SpeedMbps > 0 ? NetworkTopology.SpeedText(link.SpeedMbps) : null,
            link.Signal is int signal ? signal.ToString(CultureInfo.CurrentCulture) + " %" : null,
            link.Detail, link.Note }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Colors come from the custom properties written into :root just before this block. Later
    /// rules override earlier ones, so the second group turns the page into a fixed-height column
    /// with a scrolling map and a 350-pixel side panel. Below 700 pixels wide the panel stacks
    /// under the map. Print restores normal flow, hides the controls and scales the SVG to the page
    /// width.
    /// </summary>
    private const string Css = """
* { box-sizing:border-box } body { margin:0; background:var(--canvas); color:var(--text); font:15px 'Segoe UI',system-ui,sans-serif }
header,main,footer { padding:24px clamp(16px,4vw,48px) } header { background:var(--surface); border-bottom:1px solid var(--border) }
h1 { margin:8px 0; font-size:30px } h2 { margin-top:32px } p { line-height:1.5; overflow-wrap:anywhere } header p,small,footer { color:var(--muted) }
.brand { color:var(--accent); font-weight:700; letter-spacing:.08em } nav { display:flex; gap:14px; flex-wrap:wrap; align-items:center; padding:16px clamp(16px,4vw,48px) }
label { display:flex; gap:8px; align-items:center } input,button { font:inherit; color:var(--text); background:var(--surface); border:1px solid var(--border); border-radius:6px; padding:8px }
input[type=range] { padding:0; accent-color:var(--accent) } button { cursor:pointer } button:hover { border-color:var(--accent) } :focus-visible { outline:2px solid var(--accent); outline-offset:3px }
.legend { display:flex; flex-wrap:wrap; gap:20px; margin:0; padding:0 clamp(16px,4vw,48px); color:var(--muted) }
.map { overflow:auto; height:100%; min-height:150px; cursor:grab; user-select:none; border:1px solid var(--border); border-radius:12px; background:var(--surface) } svg { display:block; max-width:none }
.edge { fill:none; stroke-width:2 } .edge-label { fill:var(--muted); font-size:11px; paint-order:stroke; stroke:var(--surface); stroke-width:4px; stroke-linejoin:round }
.node rect { fill:var(--raised); stroke-width:1.5 } .node.group rect { fill:var(--surface) } .node:hover rect { stroke:var(--accent); stroke-width:3 } .node text { fill:var(--text); pointer-events:none; font-family:'Segoe UI',system-ui,sans-serif }
.node .kind { font-size:10px; fill:var(--muted) } .node .name { font-size:14px; font-weight:600 } .node .subtitle { font-size:11px; fill:var(--muted) } .node.dim { opacity:.18 }
.details { display:grid; grid-template-columns:repeat(auto-fit,minmax(min(100%,360px),1fr)); gap:12px; align-items:start } details { border:1px solid var(--border); border-radius:8px; padding:14px; background:var(--surface); scroll-margin:20px }
details[hidden] { display:none } summary { cursor:pointer; font-weight:600; overflow-wrap:anywhere } summary small { margin-left:8px; font-weight:400 } details p { margin:10px 0 }
dl { display:grid; grid-template-columns:minmax(85px,30%) 1fr; gap:8px 14px; margin-bottom:0 } dt { color:var(--muted); overflow-wrap:anywhere } dd { margin:0; overflow-wrap:anywhere; white-space:pre-wrap } .note { border-left:3px solid var(--accent); padding-left:10px }
body { height:100dvh; overflow:hidden; display:flex; flex-direction:column } header { padding:12px 24px } header p { margin:3px 0; font-size:12px } h1 { font-size:22px } nav { padding:8px 24px; gap:10px } main { flex:1; min-height:0; display:grid; grid-template-columns:minmax(0,1fr) 350px; gap:16px; padding:12px 24px } footer { padding:6px 24px; font-size:12px }
aside { overflow:auto; min-height:0; padding:0 6px; } aside label { display:flex; flex-wrap:wrap } aside input { width:100% } aside h2 { font-size:18px; margin:16px 0 8px } aside p { font-size:13px }
.details { display:block } .details details { margin-bottom:10px } .result-tools { display:flex; align-items:center; justify-content:space-between; margin:8px 0 } #results { max-height:24vh; overflow:auto; display:flex; flex-direction:column; gap:4px } #results button { text-align:left; flex-shrink:0; overflow-wrap:anywhere } #results .active { border-color:var(--accent); color:var(--accent) } .node.selected rect { stroke:var(--accent); stroke-width:4 }
@media(max-width:700px) { main { grid-template-columns:minmax(0,1fr); grid-template-rows:minmax(180px,1fr) minmax(150px,.7fr); padding:8px } header p,.legend,footer { display:none } nav { padding:8px; gap:5px } nav input[type=search] { width:130px } #results { max-height:100px } }
@media print { body { height:auto; overflow:visible; display:block } main { display:block } aside { overflow:visible } aside>label,.result-tools,#results { display:none } nav,footer { display:none } .map { max-height:none; overflow:visible } svg { width:100% !important; height:auto !important } .details { display:block } details { break-inside:avoid; margin-bottom:12px } }
""";

    /// <summary>
    /// scale stores the given viewport point in unscaled coordinates before changing factor, then
    /// scrolls so that point stays in place. Factor is clamped to 0.0001–2, while the slider covers
    /// 0.01–2. filter keeps both search boxes in sync, dims non-matches, rebuilds the result list
    /// and selects the first match. It scrolls to that match only when the term is non-empty, so
    /// the first filter('') does not undo fit. move wraps around with modulo, and a selection
    /// outside the matches (index -1) steps to the first match. Typing waits 120 ms. Enter applies
    /// pending text, or otherwise steps to the next match, or back with Shift. Escape clears the
    /// search. dragged is reset only on pointerdown, so the click after a drag of more than 5
    /// pixels is ignored. A wheel delta of 100 scales by about 0.86.
    /// </summary>
    private const string Script = """
'use strict';
const svg=document.querySelector('svg'),map=document.getElementById('map'),zoom=document.getElementById('zoom');
const nodes=Array.from(svg.querySelectorAll('a[data-key]')),details=Array.from(document.querySelectorAll('details'));
const search=document.getElementById('search'),deviceSearch=document.getElementById('device-search'),results=document.getElementById('results');
let factor=1,matches=nodes,selected=null,searchTimer;
function scale(value,cx=map.clientWidth/2,cy=map.clientHeight/2) {
  const x=(map.scrollLeft+cx)/factor,y=(map.scrollTop+cy)/factor;
  factor=Math.max(.0001,Math.min(2,value)); svg.style.width=(+svg.dataset.width*factor)+'px';svg.style.height=(+svg.dataset.height*factor)+'px';zoom.value=factor*100;
  map.scrollLeft=x*factor-cx;map.scrollTop=y*factor-cy;
}
function fit(){scale(Math.min(1,(map.clientWidth-2)/+svg.dataset.width,(map.clientHeight-2)/+svg.dataset.height));map.scrollLeft=0;map.scrollTop=0;}
function select(node,locate){
  if(!node)return;selected=node;
  for(const n of nodes)n.classList.toggle('selected',n===node);
  for(const d of details){d.hidden=d.id!==node.dataset.key;d.open=!d.hidden;}
  document.getElementById('hint').hidden=true;
  if(locate){scale(1);const r=node.querySelector('rect');map.scrollLeft=(+r.getAttribute('x')+ +r.getAttribute('width')/2)*factor-map.clientWidth/2;map.scrollTop=(+r.getAttribute('y')+ +r.getAttribute('height')/2)*factor-map.clientHeight/2;}
  document.getElementById('position').textContent=(matches.indexOf(node)+1)+' / '+matches.length;
  for(const button of results.querySelectorAll('button'))button.classList.toggle('active',button.dataset.key===node.dataset.key);
}
function filter(term){
  search.value=deviceSearch.value=term;const needle=term.toLocaleLowerCase();matches=nodes.filter(n=>n.dataset.search.toLocaleLowerCase().includes(needle));
  for(const n of nodes)n.classList.toggle('dim',!n.dataset.search.toLocaleLowerCase().includes(needle));
  results.replaceChildren();
  for(const node of matches){const button=document.createElement('button');button.type='button';button.dataset.key=node.dataset.key;button.textContent=node.dataset.name+' · '+(node.querySelector('.subtitle')?.textContent||'');button.addEventListener('click',()=>select(node,true));results.append(button);}
  document.getElementById('count').textContent=matches.length+' / '+nodes.length;
  document.getElementById('position').textContent=matches.length?'1 / '+matches.length:'0 / 0';
  if(matches.length)select(matches[0],needle.length>0);else{for(const d of details)d.hidden=true;for(const n of nodes)n.classList.remove('selected');selected=null;}
}
function move(step){if(matches.length)select(matches[(matches.indexOf(selected)+step+matches.length)%matches.length],true);}
for(const input of [search,deviceSearch]){input.addEventListener('input',()=>{clearTimeout(searchTimer);searchTimer=setTimeout(()=>filter(input.value),120);});input.addEventListener('keydown',e=>{if(e.key==='Enter'){e.preventDefault();clearTimeout(searchTimer);if(input.value!==search.value||input.value!==deviceSearch.value)filter(input.value);else move(e.shiftKey?-1:1);}if(e.key==='Escape'){clearTimeout(searchTimer);filter('');}});}
document.getElementById('previous').addEventListener('click',()=>move(-1));document.getElementById('next').addEventListener('click',()=>move(1));
zoom.addEventListener('input',()=>scale(+zoom.value/100));document.getElementById('fit').addEventListener('click',fit);
document.getElementById('reset').addEventListener('click',()=>scale(1));document.getElementById('print').addEventListener('click',()=>window.print());
svg.addEventListener('click',e=>{const node=e.target.closest('a[data-key]');if(!node)return;e.preventDefault();if(!dragged)select(node,false);});
map.addEventListener('wheel',e=>{e.preventDefault();const r=map.getBoundingClientRect();scale(factor*Math.exp(-e.deltaY*.0015),e.clientX-r.left,e.clientY-r.top);},{passive:false});
let drag=null,dragged=false;
map.addEventListener('pointerdown',e=>{if(e.button!==0)return;dragged=false;drag={x:e.clientX,y:e.clientY,left:map.scrollLeft,top:map.scrollTop};});
window.addEventListener('pointermove',e=>{if(!drag)return;if(Math.abs(e.clientX-drag.x)+Math.abs(e.clientY-drag.y)>5)dragged=true;if(dragged){map.scrollLeft=drag.left-e.clientX+drag.x;map.scrollTop=drag.top-e.clientY+drag.y;}});
window.addEventListener('pointerup',()=>{drag=null;});
filter('');fit();
""";
}
