using System.Collections.Generic;
using System.Linq;

using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware;

/// <summary>Product Setup view: the curated subset of the firmware's own
/// options — not the full BIOS tree.</summary>
internal static class ProductSetupFilter {
	/// <summary>The presentable (non-suppressed) entries.</summary>
	public static IReadOnlyList<SetupPresentationEntry> Filter(IReadOnlyList<SetupPresentationEntry> entries) =>
		[.. entries.Where(IsVisible)];

	/// <summary>Whether an entry belongs in Product Setup.</summary>
	public static bool IsVisible(SetupPresentationEntry entry) {
		if (entry.State.Suppressed)
			return false;
		if (entry.Setting.Kind == SettingKind.Folder)
			return entry.Target != null && ContainsProductSetting(entry.Target);
		if (entry.Setting.Source != SettingSourceKind.Nvram)
			return true;
		return entry.Setting.Kind == SettingKind.Option && entry.Setting.CanonicalId != null
			&& entry.Setting.Current != default;
	}

	/// <summary>Whether a folder subtree holds any Product Setting.</summary>
	private static bool ContainsProductSetting(SetupPresentationForm form) =>
		ContainsProductSetting(form, new HashSet<SetupPresentationForm>(ReferenceEqualityComparer.Instance));

	/// <summary>Subtree walk guarding firmware's own circular navigation.</summary>
	private static bool ContainsProductSetting(SetupPresentationForm form, HashSet<SetupPresentationForm> visited) {
		if (!visited.Add(form))
			return false;
		foreach (var e in form.Entries) {
			if (e.State.Suppressed)
				continue;
			if (e.Setting.Kind != SettingKind.Folder && IsVisible(e))
				return true;
			if (e.Setting.Kind == SettingKind.Folder && e.Target != null
				&& ContainsProductSetting(e.Target, visited))
				return true;
		}
		return false;
	}
}
