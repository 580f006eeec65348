using System.Runtime.CompilerServices;

namespace RENDAREN.UI.WinForms
{
    /// <summary>Attaches copy support to supported data-view controls in a root tree.</summary>
    public static class CopySupport
    {
        private static readonly ConditionalWeakTable<System.Windows.Forms.Control, object> Attached = new();

        /// <summary>Attaches grid and list copy support to the root control and its descendants.</summary>
        public static void AttachTree(System.Windows.Forms.Control root)
        {
            if (Attached.TryGetValue(root, out _))
                return;
            Attached.Add(root, new object());
            if (root is System.Windows.Forms.DataGridView grid)
                GridCopy.Attach(grid);
            else if (root is System.Windows.Forms.ListView list)
                ListCopy.Attach(list);
            root.ControlAdded += (_, e) =>
            {
                if (e.Control != null)
                    AttachTree(e.Control);
            };
            foreach (System.Windows.Forms.Control child in root.Controls)
                AttachTree(child);
        }
    }
}
