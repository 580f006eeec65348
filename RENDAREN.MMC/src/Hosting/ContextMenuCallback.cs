/*
 * Collects context-menu items a COM caller adds through either callback interface, keeping only
 * those that pass normalization in Items. Items from the second interface are copied into the
 * first interface's struct, so every addition goes through one AddItem and one TryNormalize check.
 */
namespace RENDAREN.MMC.Hosting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IContextMenuCallback))]
internal sealed class ContextMenuCallback : IContextMenuCallback, IContextMenuCallback2, ICustomQueryInterface
{
	public ContextMenuCallback()
	{
	}

	public List<CONTEXTMENUITEM> Items { get; } = new();

	// IIDs of the interfaces this class implements.  A query for any other
	// IID is traced and then left to the runtime's default handling.
	private static readonly HashSet<Guid> ImplementedIids = typeof(ContextMenuCallback)
		.GetInterfaces()
		.Select(i => i.GUID)
		.ToHashSet();

	CustomQueryInterfaceResult ICustomQueryInterface.GetInterface(ref Guid iid, out nint ppv)
	{
		ppv = IntPtr.Zero;
		if (!ImplementedIids.Contains(iid))
		{
			SnapInDiagnostics.Trace($"ContextMenuCallback.QueryInterface({iid:B}) - not implemented here");
		}
		// Implemented IIDs also return NotHandled, so this method only traces and never sets ppv
		// itself.
		return CustomQueryInterfaceResult.NotHandled;
	}

	public void AddItem(in CONTEXTMENUITEM pItem)
	{
		SnapInDiagnostics.Trace($"ContextMenuCallback.AddItem: '{pItem.strName}' flags=0x{pItem.fFlags:X}, special=0x{pItem.fSpecialFlags:X}");
		if (ContextMenuItems.TryNormalize(in pItem, out var item))
		{
			Items.Add(item);
		}
	}

	void IContextMenuCallback2.AddItem(in CONTEXTMENUITEM2 pItem)
	{
		// Fields not assigned below keep their default values.
		CONTEXTMENUITEM item = default;
		item.strName = pItem.strName;
		item.strStatusBarText = pItem.strStatusBarText;
		item.lCommandID = pItem.lCommandID;
		item.lInsertionPointID = pItem.lInsertionPointID;
		item.fFlags = pItem.fFlags;
		item.fSpecialFlags = pItem.fSpecialFlags;
		AddItem(in item);
	}

	void IContextMenuCallback.AddItem(in CONTEXTMENUITEM pItem)
		=> AddItem(in pItem);
}

internal static class ContextMenuItems
{
	private const int MenuSeparator = 0x800;
	private const int SpecialSeparator = 0x1;
	private const int SpecialInsertionPoint = 0x8;

	/// <summary>
	/// Returns true for a separator, an insertion point or an item with a non-blank name;
	/// normalized is set even when false is returned.
	/// </summary>
	internal static bool TryNormalize(in CONTEXTMENUITEM item, out CONTEXTMENUITEM normalized)
	{
		normalized = item;
		// The separator bit is copied into fSpecialFlags; for example, fFlags=0x800 with no name
		// gives fSpecialFlags 0x1 and the item is kept.
		if ((item.fFlags & MenuSeparator) != 0)
		{
			normalized.fSpecialFlags |= SpecialSeparator;
		}

		var hasActionBehavior = (normalized.fSpecialFlags & (SpecialSeparator | SpecialInsertionPoint)) != 0;
		// For example, fSpecialFlags=0 with a whitespace name returns false, and AddItem drops the
		// item.
		return hasActionBehavior || !string.IsNullOrWhiteSpace(item.strName);
	}
}
