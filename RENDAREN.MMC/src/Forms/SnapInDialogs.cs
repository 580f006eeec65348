/*
 * Holds data passed between the snap-in dialogs and the console: tree entries, a snap-in waiting
 * to be added, and where one was placed. Callers set Committed on a pending snap-in once it is
 * saved, which stops Discard from running its action.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Interop;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Forms;

/// <summary>
/// A node in a snap-in tree; Children nests more entries of the same type.
/// </summary>
internal sealed record ConsoleSnapInEntry(
    object Key, string? Name, Image? Icon, bool Removable, bool CanParent,
    IReadOnlyList<ConsoleSnapInEntry> Children);

/// A snap-in that is being added: its info, name and icon, the <see cref="IComponentData"/> it belongs to,
/// and an optional action to call when it's removed without being saved.
internal sealed class PendingSnapIn
{
    /// <summary>
    /// The first Discard sets this to null, so any later call finds nothing to invoke, even across
    /// threads.
    /// </summary>
    private Action? _discard;

    public PendingSnapIn(SnapInInfo info, string name, Image? icon, Action? discard)
    {
        _discard = discard;
        Info = info;
        Name = name;
        Icon = icon;
    }

    public SnapInInfo Info { get; }

    public string Name { get; }

    public Image? Icon { get; }

    public IComponentData? ComponentData { get; init; }

    /// The CLR-loaded form of the snap-in, if any.
    public FxLoadedSnapIn? Fx { get; init; }

    /// The console session the snap-in was loaded into.
    public SnapInSession? Session { get; init; }

    /// The snap-in has been saved; once set, <see cref="Discard"/> does nothing.
    public bool Committed { get; set; }

    public void Discard()
    {
        // Atomic claim so the discard action runs at most once.
        if (!Committed)
            Interlocked.Exchange(ref _discard, null)?.Invoke();
    }
}

/// Where a new snap-in was placed in the console's tree: its new node, and the item it was added to.
internal sealed record SnapInPlacement(object Item, object Parent);
