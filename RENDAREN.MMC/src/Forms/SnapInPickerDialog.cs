/*
 * Shows a WinForms dialog for putting together the snap-ins of a console. On the left is a
 * search-filtered list of the standalone snap-ins; on the right is a tree built from the console's
 * existing entries. Adding runs the caller's prepare callback and hangs the resulting
 * PendingSnapIn under the parent picked in the combo box. Removing either discards pending
 * snap-ins or records the keys of removable existing entries. Drag-and-drop and the up/down
 * buttons reorder the tree. Icons load one per timer tick into a shared cache, and after every
 * structural change FillParents and UpdateButtons run again so the combo box and buttons match the
 * tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;
using static RENDAREN.MMC.Strings;

namespace RENDAREN.MMC.Forms
{
    /// <summary>
    /// Der "Hinzufügen oder Entfernen" Dialog: Auf der linken Seite stehen die verfügbaren
    /// Snap-Ins, rechts sitzt die Baumansicht der Konsole selbst. Snap-Ins werden also
    /// dorthin eingefügt, wo sie später auftauchen sollen.
    /// </summary>
    /// <remarks>
    /// Snap-Ins, die hier neu hinzugefügt werden, sind schon beim Hinzufügen vorbereitet
    /// worden; werden sie wieder entfernt, werden sie verworfen und tauchen nicht unter
    /// <see cref="Removed"/> auf.
    /// </remarks>
    sealed class SnapInPickerDialog : RendarenDialog
    {
        /// <summary>
        /// Cache of the about data per snap-in. A key being present means its icon has already been
        /// looked up, so FillAvailable and LoadNextIcon skip that snap-in.
        /// </summary>
        private readonly Dictionary<SnapInInfo, SnapInAboutPreview> _about = [];
        /// <summary>
        /// List items still waiting for their icon. Each FillAvailable clears and refills it,
        /// because the old items are gone.
        /// </summary>
        private readonly Queue<ListViewItem> _iconQueue = new();
        /// <summary>
        /// The caller's preparation step. A null result means nothing is added.
        /// </summary>
        private readonly Func<SnapInInfo, IWin32Window, PendingSnapIn?> _prepare;
        /// <summary>
        /// Snap-ins created in this dialog, in the order they were added. They are exposed as Added
        /// and discarded on removal or on a close without OK.
        /// </summary>
        private readonly List<PendingSnapIn> _pending = [];
        /// <summary>
        /// Keys of existing console entries the user removed.
        /// </summary>
        private readonly List<object> _removed = [];
        /// <summary>
        /// Drives LoadNextIcon, which handles at most one icon per 15 ms tick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _iconTimer = new() { Interval = 15 };
        /// <summary>
        /// The console root. It cannot be dragged, removed or moved, and its children report a null
        /// parent in Placements.
        /// </summary>
        private readonly TreeNode _root;
        /// <summary>
        /// The standalone snap-ins sorted by name under the current culture, ignoring case. Every
        /// search filters this list.
        /// </summary>
        private readonly List<SnapInInfo> _available;
        /// <summary>
        /// Cached bitness results per snap-in. A null reason ("fits") is stored too, so TryGetValue
        /// finds it and the registry is not asked again.
        /// </summary>
        private readonly Dictionary<SnapInInfo, string?> _bitness = [];

        public SnapInPickerDialog(IReadOnlyList<SnapInInfo> snapIns, IReadOnlyList<ConsoleSnapInEntry> console,
            string consoleRootName, Image? consoleRootIcon, Func<SnapInInfo, IWin32Window, PendingSnapIn?> prepare)
        {
            InitializeComponent();
            Load += (_, _) => AppTheme.Apply(this);
            _prepare = prepare;

            // The generic icon must be at index 0, because IconIndexFor falls back to index 0 for
            // snap-ins that have no icon of their own.
            _availableImages.Images.Add(GenericIcon());
            // Index 0 of the tree's images is the root icon, and NewNode also uses index 0 for
            // entries without an icon. So those entries show the root icon, or the generic one if
            // no root icon was given.
            _selectedImages.Images.Add(consoleRootIcon ?? GenericIcon());

            _root = new TreeNode(consoleRootName, 0, 0);
            _selectedTree.Nodes.Add(_root);
            foreach (var entry in console)
                AddEntry(_root, entry);
            _root.ExpandAll();
            _selectedTree.SelectedNode = _root;
            // Fills the parent choice for the first time with the root preselected, so Add has a
            // target before the user picks one.
            FillParents(_root);

            _available = snapIns.Where(s => s.Standalone).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            FillAvailable();

            // Die Symbole der verfügbaren Snap-Ins werden nacheinander im Takt des Timers
            // geladen (siehe LoadNextIcon), statt alle auf einmal beim Öffnen des Dialogs.
            _iconTimer.Tick += LoadNextIcon;
            // Starting an already running timer has no further effect, so this is harmless if
            // FillAvailable started it already.
            _iconTimer.Start();

            // Knoten in der rechten Baumansicht lassen sich per Ziehen verschieben. Ziehen auf einen
            // Eintrag setzt den gezogenen Knoten dort als Kind ein, bzw. als Geschwister hinter den
            // Eintrag, wenn dieser keine Kinder aufnehmen kann.
            _selectedTree.AllowDrop = true;
            _selectedTree.ItemDrag += SelectedTree_ItemDrag;
            _selectedTree.DragOver += SelectedTree_DragOver;
            _selectedTree.DragDrop += SelectedTree_DragDrop;
            // Nothing is selected in either control yet, so Add, Remove and both move buttons
            // start disabled.
            UpdateButtons();
        }

        /// <summary>
        /// Ziehen eines Knotens beginnen; der Knoten wird erst beim Loslassen verschoben.
        /// </summary>
        private void SelectedTree_ItemDrag(object? sender, ItemDragEventArgs e)
        {
            // The root is never dragged, so it always stays the top of the tree.
            if (e.Item is TreeNode node && node != _root)
                _selectedTree.DoDragDrop(node, DragDropEffects.Move);
        }

        /// <summary>
        /// Zeigt an, ob der gezogene Knoten hier abgelegt werden darf, markiert das Ziel und
        /// klappt es auf, wenn es Kinder aufnehmen kann.
        /// </summary>
        private void SelectedTree_DragOver(object? sender, DragEventArgs e)
        {
            var dragged = e.Data?.GetData(typeof(TreeNode)) as TreeNode;
            // e.X and e.Y are screen coordinates; GetNodeAt needs client coordinates. A point
            // below the last node yields null, which ResolveDropParent treats as the root.
            var target = _selectedTree.GetNodeAt(_selectedTree.PointToClient(new(e.X, e.Y)));
            var dropParent = dragged is not null ? ResolveDropParent(dragged, target) : null;
            var allowed = dragged is not null && dropParent is not null;

            e.Effect = allowed ? DragDropEffects.Move : DragDropEffects.None;
            // Highlighting the target changes SelectedNode, which raises AfterSelect and so
            // refreshes the buttons and the description during the drag.
            _selectedTree.SelectedNode = allowed ? target ?? _root : _selectedTree.SelectedNode;
            // Opening a collapsed parent on hover lets the user drop into its children without
            // releasing the mouse first.
            if (allowed && target is not null && CanParent(target) && !target.IsExpanded)
                target.Expand();
        }

        /// <summary>
        /// Das eigentliche Verschieben: Knoten aus dem Baum entfernen, am gültigen Ziel wieder
        /// einsetzen und per <see cref="FillParents"/> die Auswahl der Elternknoten auffrischen.
        /// </summary>
        private void SelectedTree_DragDrop(object? sender, DragEventArgs e)
        {
            var dragged = e.Data?.GetData(typeof(TreeNode)) as TreeNode;
            if (dragged == null)
                return;

            // This repeats the DragOver check, because the drop position can differ from the last
            // hover.
            var target = _selectedTree.GetNodeAt(_selectedTree.PointToClient(new(e.X, e.Y)));
            var dropParent = ResolveDropParent(dragged, target);
            if (dropParent is null)
                return;

            // The expansion state is saved before removing the node, so an open branch is reopened
            // after it is reinserted.
            var wasExpanded = dragged.IsExpanded;
            _selectedTree.BeginUpdate();
            dragged.Remove();
            // The insert uses target.Index read after dragged.Remove(), so a gap left by the
            // dragged node is already accounted for. Example: dragging sibling 0 onto leaf sibling
            // 2 puts the leaf at index 1, and the dragged node is inserted at 2, directly behind
            // it.
            if (target != null && !CanParent(target) && target.Parent == dropParent)
            {
                // Das Ziel kann keine Kinder aufnehmen, daher als Geschwister dahinter einsetzen
                dropParent.Nodes.Insert(target.Index + 1, dragged);
            }
            else
            {
                dropParent.Nodes.Add(dragged);
            }
            if (wasExpanded)
                dragged.Expand();
            dropParent.Expand();
            _selectedTree.EndUpdate();
            _selectedTree.SelectedNode = dragged;
            dragged.EnsureVisible();

            // The parent choice is rebuilt with the drop parent preselected, since the depth and
            // order of its entries may have changed.
            FillParents(dropParent);
            UpdateButtons();
        }

        /// <summary>
        /// Der gemeinte Elternknoten: die Wurzel selbst und Ziele in der eigenen Unterstruktur sind
        /// ungültig; ohne Ziel gilt die Wurzel; ein Ziel, das keine Kinder aufnehmen kann, gibt
        /// seinen eigenen Elternknoten weiter.
        /// </summary>
        private TreeNode? ResolveDropParent(TreeNode dragged, TreeNode? target)
        {
            if (dragged == _root)
                return null;
            // This walks from the target up to the root. If the dragged node is met, the target is
            // the node itself or lies inside it, and the drop is refused.
            for (var ancestor = target; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor == dragged)
                    return null; // Nicht in ein eigenes Kind hineinziehen
            }
            if (target is null)
                return _root; // Unterhalb aller Knoten losgelassen
            // A target that cannot hold children is never the root, so its Parent is non-null.
            // Example: dropping onto a leaf under X yields X, and DragDrop then inserts behind the
            // leaf.
            return CanParent(target) ? target : target.Parent;
        }

        /// <summary>Neu hinzugefügte Snap-Ins.</summary>
        public IReadOnlyList<PendingSnapIn> Added => _pending;

        /// <summary>Schon vorhandene Einträge, die entfernt wurden.</summary>
        public IReadOnlyList<object> Removed => _removed;

        /// <summary>
        /// A depth-first pre-order list of (item, parent item) pairs, so every parent comes before
        /// its children and siblings keep their tree order. Top-level entries get a null parent.
        /// </summary>
        public IReadOnlyList<SnapInPlacement> Placements
        {
            get
            {
                var result = new List<SnapInPlacement>();
                void Walk(TreeNode parent)
                {
                    foreach (TreeNode child in parent.Nodes)
                    {
                        result.Add(new(ItemOf(child), parent == _root ? null : ItemOf(parent)));
                        Walk(child);
                    }
                }
                Walk(_root);
                return result;
            }
        }

        /// <summary>
        /// Existing entries are identified by their Key and new ones by the PendingSnapIn itself.
        /// These are the same objects the caller finds in Removed and Added.
        /// </summary>
        private static object? ItemOf(TreeNode node)
            => node.Tag is ConsoleSnapInEntry existing ? existing.Key : node.Tag;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped first so that no LoadNextIcon tick runs against a closed form.
            _iconTimer.Stop();
            _iconTimer.Dispose();
            // Ohne OK werden alle hier schon vorbereiteten Snap-Ins wieder verworfen.
            if (DialogResult != DialogResult.OK)
            {
                // On OK the caller gets these through Added; any other close discards each one, so
                // no prepared snap-in is left over.
                foreach (var pending in _pending)
                    pending.Discard();
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Die verfügbaren Snap-Ins neu füllen: sortiert wie bisher, aber gefiltert auf den
        /// Suchtext (Name oder Anbieter). Einträge, deren Symbol noch nicht geladen ist, kommen
        /// in die Warteschlange für <see cref="LoadNextIcon"/>.
        /// </summary>
        private void FillAvailable()
        {
            // The text is trimmed, so a search of only spaces counts as empty and shows every
            // standalone snap-in.
            var filter = _searchBox.Text.Trim();
            _availableList.BeginUpdate();
            _availableList.Items.Clear();
            _iconQueue.Clear();
            foreach (var info in _available)
            {
                // An item is kept if the filter is found in its name or provider, ignoring case
                // under the current culture. A null provider counts as no match.
                if (filter.Length > 0
                    && !info.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                    && !(info.Provider?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false))
                    continue;
                var item = new ListViewItem(info.Name, IconIndexFor(info)) { Tag = info };
                item.SubItems.Add(info.Provider ?? string.Empty);
                _availableList.Items.Add(item);
                // Items whose about data is cached already got their real icon from IconIndexFor
                // above, so only the others are queued.
                if (!_about.ContainsKey(info))
                    _iconQueue.Enqueue(item);
            }
            _availableList.EndUpdate();
            _availableList.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
            // LoadNextIcon stops the timer once the queue is empty, so a new search that queues
            // items has to restart it.
            if (_iconQueue.Count > 0 && !_iconTimer.Enabled && !IsDisposed)
                _iconTimer.Start();
            UpdateButtons();
        }

        private void LoadNextIcon(object? sender, EventArgs e)
        {
            while (_iconQueue.Count > 0)
            {
                var item = _iconQueue.Dequeue();
                // This skips items dropped from the list by a later search, and snap-ins already
                // loaded some other way, such as by being selected.
                if (item.ListView is null || item.Tag is not SnapInInfo info || _about.ContainsKey(info))
                    continue;
                About(info);
                item.ImageIndex = IconIndexFor(info);
                return; // Eins pro Takt, damit der Dialog nicht hakt
            }
            // The queue is empty, so the timer stops until FillAvailable queues more.
            _iconTimer.Stop();
        }

        private SnapInAboutPreview About(SnapInInfo info)
        {
            if (!_about.TryGetValue(info, out var about))
            {
                // Read once per snap-in and cached, whether or not an icon turns up.
                about = SnapInAboutReader.Read(info);
                _about[info] = about;
                if (about.SmallIcon is not null)
                    _availableImages.Images.Add(info.Clsid.ToString(), about.SmallIcon);
            }
            return about;
        }

        private int IconIndexFor(SnapInInfo info)
        {
            // IndexOfKey gives -1 for a snap-in whose icon is not loaded or does not exist.
            var index = _availableImages.Images.IndexOfKey(info.Clsid.ToString());
            return index >= 0 ? index : 0; // Das allgemeine Symbol an Index 0, solange das Snap-In kein eigenes hat
        }

        /// <summary>
        /// Das allgemeine Symbol für Einträge ohne eigenes Symbol.
        /// </summary>
        private static Image GenericIcon()
            => SystemIcons.Application.ToBitmap();

        /// <summary>
        /// Einen schon vorhandenen <c>ConsoleSnapInEntry</c> rekursiv in die rechte Baumansicht
        /// einbauen.
        /// </summary>
        private TreeNode AddEntry(TreeNode parent, ConsoleSnapInEntry entry)
        {
            var node = NewNode(entry.Name, entry.Icon, entry);
            parent.Nodes.Add(node);
            foreach (var child in entry.Children)
                AddEntry(node, child);
            return node;
        }

        /// <summary>
        /// Neuer Knoten in der rechten Baumansicht, mit eigenem Symbol, falls vorhanden.
        /// </summary>
        private TreeNode NewNode(string name, Image? icon, object tag)
        {
            var index = 0;
            if (icon is not null)
            {
                // Each node that has an icon appends a new image, even if it is the same image as
                // another node's. The new image's index is Count - 1.
                _selectedImages.Images.Add(icon);
                index = _selectedImages.Images.Count - 1;
            }
            return new(name, index, index) { Tag = tag };
        }

        /// <summary>
        /// Die Auswahl der Elternknoten mit allem befüllen, was ein Snap-In aufnehmen kann, und
        /// <paramref name="select"/> auswählen (bzw. den ersten Eintrag, wenn er nicht darin steht).
        /// </summary>
        private void FillParents(TreeNode select)
        {
            _parentBox.BeginUpdate();
            _parentBox.Items.Clear();
            // Adds in pre-order, indented by ParentChoice, and only nodes that CanParent accepts.
            // The root always qualifies, so Items[0] always exists.
            void Add(TreeNode node)
            {
                if (CanParent(node))
                    _parentBox.Items.Add(new ParentChoice(node));
                foreach (TreeNode child in node.Nodes)
                    Add(child);
            }
            Add(_root);
            // Falls back to the root (Items[0]) when the node to select cannot hold children, for
            // example a leaf.
            _parentBox.SelectedItem = _parentBox.Items.Cast<ParentChoice>().FirstOrDefault(choice => choice.Node == select) ?? _parentBox.Items[0];
            _parentBox.EndUpdate();
        }

        /// <summary>
        /// The root always accepts children. Existing entries follow their own CanParent flag,
        /// pending snap-ins accept children only when Fx is null, and any other tag accepts none.
        /// </summary>
        private bool CanParent(TreeNode node)
            => node == _root || node.Tag switch
            {
                ConsoleSnapInEntry existing => existing.CanParent,
                PendingSnapIn pending => pending.Fx is null,
                _ => false,
            };

        private void AddButton_Click(object? sender, EventArgs e)
        {
            // Double-click also lands here even when the button is disabled, so the conditions of
            // UpdateButtons are checked again.
            if (_availableList.SelectedItems.Count == 0 || _availableList.SelectedItems[0].Tag is not SnapInInfo info
                || BitnessMismatch(info) != null)
                return;
            // The target parent comes from the combo box, not from the tree's selection.
            var parent = (_parentBox.SelectedItem as ParentChoice)?.Node ?? _root;

            PendingSnapIn? pending;
            // The using block resets the cursor even if the callback throws.
            using (new WaitCursor(this))
                pending = _prepare(info, this);
            // Nothing was prepared, so nothing is recorded and the tree stays unchanged.
            if (pending is null)
                return;

            _pending.Add(pending);
            // Das Symbol des vorbereiteten Snap-Ins, sonst das aus seinen Angaben.
            var node = NewNode(pending.Name, pending.Icon ?? About(info).SmallIcon, pending);
            parent.Nodes.Add(node);
            parent.Expand();
            _selectedTree.SelectedNode = node;
            node.EnsureVisible();
            // The combo box is rebuilt because the new node may itself accept children, and the
            // parent just used stays selected.
            FillParents(parent);
            UpdateButtons();
        }

        /// <summary>
        /// Den gewählten Eintrag samt Kindern entfernen. Snap-Ins, die hier erst angelegt wurden,
        /// werden verworfen; Einträge, die schon in der Konsole standen, kommen unter
        /// <see cref="Removed"/>.
        /// </summary>
        private void RemoveButton_Click(object? sender, EventArgs e)
        {
            // Children are handled before their parent. Each pending snap-in is removed from the
            // list and discarded, and each removable existing entry has its key recorded.
            void Take(TreeNode taken)
            {
                foreach (TreeNode child in taken.Nodes)
                    Take(child);
                switch (taken.Tag)
                {
                    case PendingSnapIn pending:
                        _pending.Remove(pending);
                        pending.Discard();
                        break;
                    case ConsoleSnapInEntry { Removable: true } existing:
                        _removed.Add(existing.Key);
                        break;
                    case ConsoleSnapInEntry:
                        // Nicht entfernbare Einträge bleiben unberührt
                        break;
                }
            }

            var selected = SelectedEntry();
            // IsRemovable checks the whole subtree first, so a removal never stops halfway.
            if (selected is null || !IsRemovable(selected))
                return;

            var parent = selected.Parent;
            var index = selected.Index;
            Take(selected);
            selected.Remove();
            // Selects the sibling now at the old index, else the last sibling, else the parent.
            // Example: removing index 2 of three siblings leaves two, so Min(2, 1) selects index
            // 1.
            _selectedTree.SelectedNode = parent.Nodes.Count == 0 ? parent : parent.Nodes[Math.Min(index, parent.Nodes.Count - 1)];

            var selectedParent = (_parentBox.SelectedItem as ParentChoice)?.Node;
            // The combo's parent may have been inside the removed subtree. A removed node has a
            // null TreeView, and then the root is preselected instead.
            FillParents(selectedParent is not null && selectedParent.TreeView is not null ? selectedParent : _root);
            UpdateButtons();
        }

        /// <summary>
        /// True only if the node and every node below it are pending snap-ins or removable existing
        /// entries.
        /// </summary>
        private static bool IsRemovable(TreeNode node)
            => node.Tag is (PendingSnapIn or ConsoleSnapInEntry { Removable: true }) && node.Nodes.Cast<TreeNode>().All(IsRemovable);

        private void MoveUpButton_Click(object? sender, EventArgs e) => MoveSelection(-1);

        private void MoveDownButton_Click(object? sender, EventArgs e) => MoveSelection(1);

        private void MoveSelection(int delta)
        {
            var selected = SelectedEntry();
            if (selected is null)
                return;

            // SelectedEntry never returns the root, so Parent is non-null here.
            var siblings = selected.Parent.Nodes;
            var newIndex = selected.Index + delta;
            // The move stays among the same siblings. Example: the first of three cannot move up
            // (-1), and the third cannot move down (3).
            if (newIndex < 0 || newIndex >= siblings.Count)
                return;

            var wasExpanded = selected.IsExpanded;
            _selectedTree.BeginUpdate();
            siblings.Remove(selected);
            siblings.Insert(newIndex, selected);
            if (wasExpanded)
                selected.Expand();
            _selectedTree.EndUpdate();
            _selectedTree.SelectedNode = selected;

            // Rebuilt because the combo box lists nodes in tree order, which has just changed.
            FillParents((_parentBox.SelectedItem as ParentChoice)?.Node ?? _root);
            UpdateButtons();
        }

        private TreeNode? SelectedEntry()
        {
            var node = _selectedTree.SelectedNode;
            // The root counts as no selection, which disables Remove and both move buttons.
            return node is null || node == _root ? null : node;
        }

        private void AvailableList_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdateButtons();
            if (_availableList.SelectedItems.Count > 0 && _availableList.SelectedItems[0].Tag is SnapInInfo info)
            {
                ShowDescription(info);
                // Das Symbol ist jetzt geladen, auch wenn die Warteschlange den Eintrag noch nicht erreicht hat.
                _availableList.SelectedItems[0].ImageIndex = IconIndexFor(info);
            }
        }

        private void SelectedTree_AfterSelect(object? sender, TreeViewEventArgs e)
        {
            UpdateButtons();
            switch (e.Node?.Tag)
            {
                case PendingSnapIn pending:
                    ShowDescription(pending.Info);
                    break;
                case ConsoleSnapInEntry existing:
                    // Existing entries have no about data here, so only their name, icon and a
                    // short note (which differs for removable and fixed entries) are shown.
                    ShowDescription(existing.Name, existing.Icon, existing.Removable ? "In dieser Konsole." : "In dieser Konsole eingebunden.", null);
                    break;
            }
        }

        /// <summary>
        /// Grund, warum das Snap-In nicht zur Bitness des Prozesses passt, oder <c>null</c>;
        /// das Ergebnis wird je Snap-In zwischengespeichert.
        /// </summary>
        private string? BitnessMismatch(SnapInInfo info)
        {
            // TryGetValue succeeds for a cached null too, so each snap-in is checked only once.
            if (!_bitness.TryGetValue(info, out var reason))
            {
                reason = SnapInRegistry.BitnessMismatchReason(info);
                _bitness[info] = reason;
            }
            return reason;
        }

        /// <summary>
        /// Beschreibung, Anbieter, Version und Hinweise aus <see cref="About(SnapInInfo)"/> im
        /// Beschreibungsblock anzeigen.
        /// </summary>
        private void ShowDescription(SnapInInfo info)
        {
            var about = About(info);
            const string separator = "   ·   ";
            // Null parts are dropped before joining. Example: with only a provider and a version,
            // the result is those two texts with the separator between them.
            var facts = string.Join(separator, new[]
            {
                about.Provider is { } provider ? string.Format(SnapInPickerDialog_Manufacturer, provider) : null,
                about.Version is { } version ? string.Format(SnapInAboutDialog_Version, version) : null,
                info.IsFx ? SnapInPickerDialog_NetSnapInMmc : null,
                BitnessMismatch(info) is { } mismatch ? "⚠ " + mismatch : null,
            }.Where(part => part is not null));
            // The large icon is preferred over the small one; if neither exists the picture box is
            // cleared.
            ShowDescription(info.Name, about.Icon ?? about.SmallIcon, about.Description ?? SnapInPickerDialog_NoDescriptionAvailable, facts);
        }

        private void ShowDescription(string title, Image? icon, string description, string? facts)
        {
            _descriptionTitle.Text = title;
            _descriptionIcon.Image = icon;
            _descriptionText.Text = description;
            _descriptionFacts.Text = facts ?? string.Empty;
        }

        private void UpdateButtons()
        {
            // An item without SnapInInfo leaves Add enabled, but AddButton_Click then ignores the
            // click.
            _addButton.Enabled = _availableList.SelectedItems.Count > 0
                && (_availableList.SelectedItems[0].Tag is not SnapInInfo info || BitnessMismatch(info) == null);
            var selected = SelectedEntry();
            _removeButton.Enabled = selected is not null && IsRemovable(selected);
            _moveUpButton.Enabled = selected is not null && selected.Index > 0;
            // Move Down is disabled for the last child of its parent.
            _moveDownButton.Enabled = selected is not null && selected.Index < selected.Parent.Nodes.Count - 1;
        }

        private void SearchBox_TextChanged(object? sender, EventArgs e) => FillAvailable();

        /// <summary>
        /// Mit einem Doppelklick auf ein verfügbares Snap-In kommt es direkt in die rechte Liste
        /// (so wie "Hinzufügen" es täte).
        /// </summary>
        private void AvailableList_DoubleClick(object? sender, EventArgs e) => AddButton_Click(sender, e);

        protected override void Dispose(bool disposing)
        {
            // components owns the two ImageLists created in InitializeComponent.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private IContainer? components;
        private TableLayoutPanel _layout;
        private Label _introLabel;
        private TableLayoutPanel _lists;
        private Label _availableLabel;
        private Label _selectedLabel;
        private TextBox _searchBox;
        private ListView _availableList;
        private ColumnHeader _availableNameColumn;
        private ColumnHeader _availableVendorColumn;
        private ImageList _availableImages;
        private FlowLayoutPanel _addPanel;
        private Label _parentLabel;
        private RendarenComboBox _parentBox;
        private RendarenButton _addButton;
        private TreeView _selectedTree;
        private ImageList _selectedImages;
        private FlowLayoutPanel _selectedButtons;
        private RendarenButton _removeButton;
        private RendarenButton _moveUpButton;
        private RendarenButton _moveDownButton;
        private TableLayoutPanel _descriptionPanel;
        private PictureBox _descriptionIcon;
        private Label _descriptionTitle;
        private Label _descriptionText;
        private Label _descriptionFacts;
        private FlowLayoutPanel _dialogButtons;
        private RendarenButton _okButton;
        private RendarenButton _cancelButton;

        /// <summary>
        /// Builds the layout of four rows: intro, the two lists, the description block at a fixed
        /// 104 px, and the dialog buttons. Only the handlers attached here connect the controls to
        /// the methods above.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(SnapInPickerDialog));
            components = new Container();
            _layout = new TableLayoutPanel();
            _introLabel = new Label();
            _lists = new TableLayoutPanel();
            _availableLabel = new Label();
            _selectedLabel = new Label();
            _searchBox = new TextBox();
            _availableList = new ListView();
            _availableNameColumn = new ColumnHeader();
            _availableVendorColumn = new ColumnHeader();
            _availableImages = new ImageList(components);
            _addPanel = new FlowLayoutPanel();
            _parentLabel = new Label();
            _parentBox = new RendarenComboBox();
            _addButton = new RendarenButton();
            _selectedTree = new TreeView();
            _selectedImages = new ImageList(components);
            _selectedButtons = new FlowLayoutPanel();
            _removeButton = new RendarenButton();
            _moveUpButton = new RendarenButton();
            _moveDownButton = new RendarenButton();
            _descriptionPanel = new TableLayoutPanel();
            _descriptionIcon = new PictureBox();
            _descriptionTitle = new Label();
            _descriptionText = new Label();
            _descriptionFacts = new Label();
            _dialogButtons = new FlowLayoutPanel();
            _okButton = new RendarenButton();
            _cancelButton = new RendarenButton();
            _layout.SuspendLayout();
            _lists.SuspendLayout();
            _addPanel.SuspendLayout();
            _selectedButtons.SuspendLayout();
            _descriptionPanel.SuspendLayout();
            ((ISupportInitialize)_descriptionIcon).BeginInit();
            _dialogButtons.SuspendLayout();
            SuspendLayout();
            //
            // _layout
            //
            _layout.ColumnCount = 1;
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _layout.Controls.Add(_introLabel, 0, 0);
            _layout.Controls.Add(_lists, 0, 1);
            _layout.Controls.Add(_descriptionPanel, 0, 2);
            _layout.Controls.Add(_dialogButtons, 0, 3);
            _layout.Dock = DockStyle.Fill;
            _layout.Name = "_layout";
            _layout.Padding = new Padding(12);
            _layout.RowCount = 4;
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layout.TabIndex = 0;
            //
            // _introLabel
            //
            _introLabel.AutoSize = true;
            _introLabel.Dock = DockStyle.Fill;
            _introLabel.MaximumSize = new Size(820, 0);
            _introLabel.Margin = new Padding(0, 0, 0, 10);
            _introLabel.Name = "_introLabel";
            resources.ApplyResources(_introLabel, "_introLabel");
            //
            // _lists
            //
            _lists.ColumnCount = 4;
            _lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            _lists.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            _lists.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _lists.Controls.Add(_availableLabel, 0, 0);
            _lists.Controls.Add(_selectedLabel, 2, 0);
            _lists.Controls.Add(_searchBox, 0, 1);
            _lists.Controls.Add(_availableList, 0, 2);
            _lists.Controls.Add(_addPanel, 1, 2);
            _lists.Controls.Add(_selectedTree, 2, 1);
            _lists.Controls.Add(_selectedButtons, 3, 1);
            _lists.SetRowSpan(_selectedTree, 2);
            _lists.SetRowSpan(_selectedButtons, 2);
            _lists.Dock = DockStyle.Fill;
            _lists.Margin = new Padding(0);
            _lists.Name = "_lists";
            _lists.RowCount = 3;
            _lists.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _lists.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _lists.TabIndex = 1;
            //
            // _availableLabel
            //
            _availableLabel.AutoSize = true;
            _availableLabel.Margin = new Padding(0, 0, 0, 4);
            _availableLabel.Name = "_availableLabel";
            resources.ApplyResources(_availableLabel, "_availableLabel");
            //
            // _selectedLabel
            //
            _selectedLabel.AutoSize = true;
            _selectedLabel.Margin = new Padding(0, 0, 0, 4);
            _selectedLabel.Name = "_selectedLabel";
            resources.ApplyResources(_selectedLabel, "_selectedLabel");
            //
            // _searchBox
            //
            _searchBox.Dock = DockStyle.Fill;
            _searchBox.Margin = new Padding(0, 0, 0, 6);
            _searchBox.Name = "_searchBox";
            resources.ApplyResources(_searchBox, "_searchBox");
            _searchBox.TabIndex = 0;
            _searchBox.TextChanged += SearchBox_TextChanged;
            //
            // _availableList
            //
            _availableList.Columns.AddRange(new[] { _availableNameColumn, _availableVendorColumn });
            _availableList.Dock = DockStyle.Fill;
            _availableList.FullRowSelect = true;
            _availableList.HideSelection = false;
            _availableList.Margin = new Padding(0);
            _availableList.MultiSelect = false;
            _availableList.Name = "_availableList";
            _availableList.SmallImageList = _availableImages;
            _availableList.TabIndex = 1;
            _availableList.UseCompatibleStateImageBehavior = false;
            _availableList.View = View.Details;
            _availableList.SelectedIndexChanged += AvailableList_SelectedIndexChanged;
            _availableList.DoubleClick += AvailableList_DoubleClick;
            //
            // _availableNameColumn
            //
            resources.ApplyResources(_availableNameColumn, "_availableNameColumn");
            _availableNameColumn.Width = 250;
            //
            // _availableVendorColumn
            //
            resources.ApplyResources(_availableVendorColumn, "_availableVendorColumn");
            _availableVendorColumn.Width = 150;
            //
            // _availableImages
            //
            _availableImages.ColorDepth = ColorDepth.Depth32Bit;
            _availableImages.ImageSize = new Size(16, 16);
            _availableImages.TransparentColor = Color.Transparent;
            //
            // _addPanel
            //
            _addPanel.Anchor = AnchorStyles.None;
            _addPanel.AutoSize = true;
            _addPanel.Controls.Add(_parentLabel);
            _addPanel.Controls.Add(_parentBox);
            _addPanel.Controls.Add(_addButton);
            _addPanel.FlowDirection = FlowDirection.TopDown;
            _addPanel.Margin = new Padding(12, 0, 12, 0);
            _addPanel.Name = "_addPanel";
            _addPanel.WrapContents = false;
            //
            // _parentLabel
            //
            _parentLabel.AutoSize = true;
            _parentLabel.Margin = new Padding(0, 0, 0, 4);
            _parentLabel.Name = "_parentLabel";
            resources.ApplyResources(_parentLabel, "_parentLabel");
            //
            // _parentBox
            //
            _parentBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _parentBox.Margin = new Padding(0, 0, 0, 10);
            _parentBox.Name = "_parentBox";
            _parentBox.Size = new Size(170, 23);
            _parentBox.TabIndex = 2;
            //
            // _addButton
            //
            _addButton.AutoSize = true;
            _addButton.Dock = DockStyle.Fill;
            _addButton.Margin = new Padding(0);
            _addButton.MinimumSize = new Size(170, 30);
            _addButton.Name = "_addButton";
            _addButton.TabIndex = 3;
            resources.ApplyResources(_addButton, "_addButton");
            _addButton.Click += AddButton_Click;
            //
            // _selectedTree
            //
            _selectedTree.Dock = DockStyle.Fill;
            _selectedTree.HideSelection = false;
            _selectedTree.ImageList = _selectedImages;
            _selectedTree.Margin = new Padding(0);
            _selectedTree.Name = "_selectedTree";
            _selectedTree.ShowRootLines = false;
            _selectedTree.TabIndex = 4;
            _selectedTree.AfterSelect += SelectedTree_AfterSelect;
            //
            // _selectedImages
            //
            _selectedImages.ColorDepth = ColorDepth.Depth32Bit;
            _selectedImages.ImageSize = new Size(16, 16);
            _selectedImages.TransparentColor = Color.Transparent;
            //
            // _selectedButtons
            //
            _selectedButtons.AutoSize = true;
            _selectedButtons.Controls.Add(_removeButton);
            _selectedButtons.Controls.Add(_moveUpButton);
            _selectedButtons.Controls.Add(_moveDownButton);
            _selectedButtons.FlowDirection = FlowDirection.TopDown;
            _selectedButtons.Margin = new Padding(8, 0, 0, 0);
            _selectedButtons.Name = "_selectedButtons";
            _selectedButtons.WrapContents = false;
            //
            // _removeButton
            //
            _removeButton.MinimumSize = new Size(110, 30);
            _removeButton.AutoSize = true;
            _removeButton.Margin = new Padding(0, 0, 0, 6);
            _removeButton.Name = "_removeButton";
            _removeButton.TabIndex = 5;
            resources.ApplyResources(_removeButton, "_removeButton");
            _removeButton.Click += RemoveButton_Click;
            //
            // _moveUpButton
            //
            _moveUpButton.MinimumSize = new Size(110, 30);
            _moveUpButton.AutoSize = true;
            _moveUpButton.Margin = new Padding(0, 18, 0, 6);
            _moveUpButton.Name = "_moveUpButton";
            _moveUpButton.TabIndex = 6;
            resources.ApplyResources(_moveUpButton, "_moveUpButton");
            _moveUpButton.Click += MoveUpButton_Click;
            //
            // _moveDownButton
            //
            _moveDownButton.MinimumSize = new Size(110, 30);
            _moveDownButton.AutoSize = true;
            _moveDownButton.Margin = new Padding(0);
            _moveDownButton.Name = "_moveDownButton";
            _moveDownButton.TabIndex = 7;
            resources.ApplyResources(_moveDownButton, "_moveDownButton");
            _moveDownButton.Click += MoveDownButton_Click;
            //
            // _descriptionPanel
            //
            _descriptionPanel.BackColor = AppTheme.Window;
            _descriptionPanel.BorderStyle = BorderStyle.FixedSingle;
            _descriptionPanel.ColumnCount = 2;
            _descriptionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            _descriptionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _descriptionPanel.Controls.Add(_descriptionIcon, 0, 0);
            _descriptionPanel.Controls.Add(_descriptionTitle, 1, 0);
            _descriptionPanel.Controls.Add(_descriptionText, 1, 1);
            _descriptionPanel.Controls.Add(_descriptionFacts, 1, 2);
            _descriptionPanel.SetRowSpan(_descriptionIcon, 3);
            _descriptionPanel.Dock = DockStyle.Fill;
            _descriptionPanel.Margin = new Padding(0, 12, 0, 0);
            _descriptionPanel.Name = "_descriptionPanel";
            _descriptionPanel.Padding = new Padding(4, 6, 8, 6);
            _descriptionPanel.RowCount = 3;
            _descriptionPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _descriptionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _descriptionPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            //
            // _descriptionIcon
            //
            _descriptionIcon.Anchor = AnchorStyles.Top;
            _descriptionIcon.Margin = new Padding(8, 4, 8, 0);
            _descriptionIcon.Name = "_descriptionIcon";
            _descriptionIcon.Size = new Size(32, 32);
            _descriptionIcon.SizeMode = PictureBoxSizeMode.Zoom;
            //
            // _descriptionTitle
            //
            _descriptionTitle.AutoEllipsis = true;
            _descriptionTitle.Dock = DockStyle.Fill;
            _descriptionTitle.Font = new Font(Font, FontStyle.Bold);
            _descriptionTitle.Height = 22;
            _descriptionTitle.Name = "_descriptionTitle";
            resources.ApplyResources(_descriptionTitle, "_descriptionTitle");
            //
            // _descriptionText
            //
            _descriptionText.AutoEllipsis = true;
            _descriptionText.Dock = DockStyle.Fill;
            _descriptionText.Name = "_descriptionText";
            resources.ApplyResources(_descriptionText, "_descriptionText");
            //
            // _descriptionFacts
            //
            _descriptionFacts.AutoSize = true;
            _descriptionFacts.ForeColor = AppTheme.GrayText;
            _descriptionFacts.Name = "_descriptionFacts";
            //
            // _dialogButtons
            //
            _dialogButtons.AutoSize = true;
            _dialogButtons.Controls.Add(_cancelButton);
            _dialogButtons.Controls.Add(_okButton);
            _dialogButtons.Dock = DockStyle.Fill;
            _dialogButtons.FlowDirection = FlowDirection.RightToLeft;
            _dialogButtons.Margin = new Padding(0, 12, 0, 0);
            _dialogButtons.Name = "_dialogButtons";
            //
            // _cancelButton
            //
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Margin = new Padding(8, 0, 0, 0);
            _cancelButton.MinimumSize = new Size(96, 30);
            _cancelButton.AutoSize = true;
            _cancelButton.Name = "_cancelButton";
            _cancelButton.TabIndex = 9;
            resources.ApplyResources(_cancelButton, "_cancelButton");
            //
            // _okButton
            //
            _okButton.DialogResult = DialogResult.OK;
            _okButton.Margin = new Padding(0);
            _okButton.MinimumSize = new Size(96, 30);
            _okButton.AutoSize = true;
            _okButton.Name = "_okButton";
            _okButton.TabIndex = 8;
            resources.ApplyResources(_okButton, "_okButton");
            //
            // SnapInPickerDialog
            //
            AcceptButton = _okButton;
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = _cancelButton;
            ClientSize = new Size(860, 600);
            Controls.Add(_layout);
            Font = new Font("Segoe UI", 9f);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(700, 480);
            Name = "SnapInPickerDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            resources.ApplyResources(this, "$this");
            _layout.ResumeLayout(false);
            _layout.PerformLayout();
            _addPanel.ResumeLayout(false);
            _addPanel.PerformLayout();
            _lists.ResumeLayout(false);
            _lists.PerformLayout();
            _selectedButtons.ResumeLayout(false);
            _selectedButtons.PerformLayout();
            _descriptionPanel.ResumeLayout(false);
            _descriptionPanel.PerformLayout();
            ((ISupportInitialize)_descriptionIcon).EndInit();
            _dialogButtons.ResumeLayout(false);
            _dialogButtons.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>Ein Eintrag der Elternknoten-Auswahl, nach Tiefe im Baum eingerückt.</summary>
        private sealed record ParentChoice(TreeNode Node)
        {
            /// <summary>
            /// Indents four spaces per tree level, so the root (level 0) has none and a grandchild
            /// has eight.
            /// </summary>
            public override string ToString() => new string(' ', Node.Level * 4) + Node.Text;
        }

        /// <summary>
        /// Den Mauszeiger auf die Sanduhr stellen, solange der Block läuft.
        /// </summary>
        private sealed class WaitCursor : IDisposable
        {
            private readonly Control _control;

            /// <summary>
            /// Sets UseWaitCursor on the control and Cursor.Current, so the wait cursor also shows
            /// while the UI thread is busy and no message is processed.
            /// </summary>
            public WaitCursor(Control control)
            {
                _control = control;
                _control.UseWaitCursor = true;
                Cursor.Current = Cursors.WaitCursor;
            }

            /// <summary>
            /// Both are set back to the defaults, not to the values they had before.
            /// </summary>
            public void Dispose()
            {
                _control.UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
