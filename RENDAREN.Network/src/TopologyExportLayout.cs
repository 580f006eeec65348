using System.Drawing;
using System.Globalization;

namespace RENDAREN.Network;

/// <summary>The on-sheet shape of a topology: boxed devices, boxed segments and their connections.</summary>
internal static class TopologyExportLayout
{
    /// <summary>The boxes drawn as edges, plus one per connection whose parent is among the boxes.</summary>
    internal static IEnumerable<ExportBox> Edges(IReadOnlyList<ExportBox> boxes)
    {
        Dictionary<string, ExportBox> byId = boxes.ToDictionary(b => b.Node.Id);
        foreach (ExportBox box in boxes)
        {
            if (box.Parent != null && box.Edge)
                yield return box;
            foreach (TopologyConnection link in box.Node.Connections)
                if (byId.TryGetValue(link.Parent, out ExportBox parent))
                    yield return box with { Parent = parent.Key, Node = box.Node with { Uplink = link.Uplink } };
        }
    }

    /// <summary>A segment of leaf devices becomes one group box holding them in a grid.</summary>
    internal static bool Group(TopologyNodeDto n) => n.Kind == "Segment" && n.Children.All(c => c.Children.Count == 0);

    /// <summary>Lay the tree out as boxes, children beneath their parent and centred on it.</summary>
    internal static IReadOnlyList<ExportBox> Build(IReadOnlyList<TopologyNodeDto> topology)
    {
        List<ExportBox> boxes = [];
        Dictionary<TopologyNodeDto, System.Drawing.Size> sizes = new(ReferenceEqualityComparer.Instance);
        int x = 24;
        foreach (TopologyNodeDto root in topology)
        {
            Measure(root);
            Place(root, x, 24, null);
            x += sizes[root].Width + 48;
        }
        return boxes;

        int Measure(TopologyNodeDto n)
        {
            System.Drawing.Size own = Size(n);
            int below = Group(n) || n.Children.Count == 0 ? 0 :
                n.Children.Sum(Measure) + (n.Children.Count - 1) * 28;
            sizes[n] = new System.Drawing.Size(Math.Max(own.Width, below), own.Height);
            return sizes[n].Width;
        }
        void Place(TopologyNodeDto n, int left, int top, string parent)
        {
            System.Drawing.Size own = Size(n);
            System.Drawing.Rectangle rect = new(left + (sizes[n].Width - own.Width) / 2, top, own.Width, own.Height);
            string key = "node-" + boxes.Count.ToString(CultureInfo.InvariantCulture);
            boxes.Add(new ExportBox(n, rect, key, parent, true));
            if (Group(n))
                // member devices sit in rows of four inside their segment
                for (int i = 0; i < n.Children.Count; i++)
                    boxes.Add(new ExportBox(n.Children[i],
                        new System.Drawing.Rectangle(rect.X + 12 + i % 4 * 192, top + 52 + i / 4 * 70, 180, 60),
                        "node-" + boxes.Count.ToString(CultureInfo.InvariantCulture), key, false));
            else
            {
                int span = n.Children.Sum(c => sizes[c].Width) + Math.Max(0, n.Children.Count - 1) * 28;
                int cx = left + (sizes[n].Width - span) / 2;
                foreach (TopologyNodeDto c in n.Children)
                {
                    Place(c, cx, top + own.Height + 76, key);
                    cx += sizes[c].Width + 28;
                }
            }
        }
    }

    internal static System.Drawing.Size Size(TopologyNodeDto n)
    {
        if (!Group(n))
            return new System.Drawing.Size(240, 80);
        return new System.Drawing.Size(Math.Max(240, Math.Min(4, n.Children.Count) * 192 + 24),
            66 + ((n.Children.Count + 3) / 4) * 70);
    }
}
