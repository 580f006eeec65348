/*
 * Builds an editing panel for one boot entry held in a BcdSession. ShowEntry rebuilds one grid row
 * per setting returned by BootSettings.For. Bind copies the session's working values into those
 * controls, and Commit writes user edits back through session.Set or SetBootSequence. The binding
 * flag is raised during Bind so that change events fired by programmatic updates are not written
 * back. Rows whose value differs from the session's Original store are drawn bold in the accent
 * colour. Palette changes restyle and rebind every row.
 */
using System.Drawing;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.Boot;

/// <summary>
/// Each row shows a label (marked with a warning sign for risky settings)
/// and one control; boolean settings are a single checkbox.
/// </summary>
internal sealed class BootEditor : Panel, RENDAREN.UI.WinForms.IPaletteAware {
	/// <summary>
	/// These are combo values, not stored numbers: SafeOff means no SafeBoot element, and SafeShell
	/// is stored as minimal mode plus the alternate-shell flag, as Fill and Commit translate it.
	/// </summary>
	private const int SafeOff = -1;
	private const int SafeMinimal = 0;
	private const int SafeNetwork = 1;
	private const int SafeDsRepair = 2;
	private const int SafeShell = 3;

	/// <summary>
	/// Label is null for boolean rows, whose checkbox carries its own text; Input may be a
	/// FlowLayoutPanel that wraps a NumericUpDown and its unit label.
	/// </summary>
	private sealed record Row(BootSetting Setting, Label? Label, Control Input);

	private sealed record Option(string Text, object? Value) {
		public override string ToString() => Text;
	}

	private BcdSession? session;
	private string? entryId;
	private bool readOnly;
	/// <summary>
	/// True while Bind assigns control values, so Commit ignores the CheckedChanged and
	/// ValueChanged events those assignments raise.
	/// </summary>
	private bool binding;
	private Color surface;
	private Color text;
	private Color muted;
	private Color accent;
	/// <summary>
	/// Created lazily in Bind from the panel font and disposed in Dispose.
	/// </summary>
	private Font? bold;
	private readonly TableLayoutPanel grid = new() {
		ColumnCount = 2,
		AutoSize = true,
		AutoSizeMode = AutoSizeMode.GrowAndShrink,
		Dock = DockStyle.Top,
		Padding = new Padding(10, 6, 10, 12)
	};
	private readonly Label empty = new() {
		AutoSize = false,
		Dock = DockStyle.Top,
		Height = 54,
		Padding = new Padding(14, 10, 14, 0),
		Visible = false
	};
	private readonly List<Row> rows = [];
	private readonly ToolTip tips = new() { AutoPopDelay = 20000 };

	public BootEditor() {
		AutoScroll = true;
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		Controls.Add(grid);
		Controls.Add(empty);
	}

	public void ShowEntry(BcdSession? session, string? entryId, bool readOnly) {
		this.session = session;
		this.entryId = entryId;
		this.readOnly = readOnly;
		SuspendLayout();
		grid.SuspendLayout();
		// Controls.Clear detaches controls without disposing them, so the previous rows are
		// disposed explicitly first.
		foreach (var control in grid.Controls.Cast<Control>().ToList())
			control.Dispose();
		grid.Controls.Clear();
		grid.RowStyles.Clear();
		grid.RowCount = 0;
		rows.Clear();
		var entry = session?.Working.Find(entryId);
		var settings = entry is null ? Array.Empty<BootSetting>() : BootSettings.For(entry);
		foreach (var setting in settings)
			AddRow(setting);
		empty.Text = entry is null ? "" : Strings.Editor_NothingToEdit;
		// A missing entry leaves the grid empty with the message hidden; only a found entry with
		// zero settings shows the message.
		empty.Visible = entry is not null && settings.Count == 0;
		grid.ResumeLayout();
		ResumeLayout();
		StyleInputs();
		Bind();
	}

	private void AddRow(BootSetting setting) {
		var name = setting.Label + (setting.Risky ? "  ⚠" : "");
		var rowIndex = grid.RowCount++;
		grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		if (setting.Kind == SettingKind.Boolean) {
			var check = new CheckBox {
				Text = name,
				AutoSize = true,
				Margin = new Padding(3, 6, 3, 4)
			};
			check.CheckedChanged += (_, _) => Commit(setting, check);
			grid.Controls.Add(check, 0, rowIndex);
			// Boolean rows put the label text in the checkbox itself and span both columns.
			grid.SetColumnSpan(check, 2);
			if (setting.Hint is not null)
				tips.SetToolTip(check, setting.Hint);
			rows.Add(new Row(setting, null, check));
			return;
		}

		var label = new Label {
			Text = name,
			AutoSize = true,
			Margin = new Padding(3, 9, 14, 4)
		};
		Control input;
		switch (setting.Kind) {
		case SettingKind.Text: {
				var box = new TextBox {
					Anchor = AnchorStyles.Left | AnchorStyles.Right,
					BorderStyle = BorderStyle.FixedSingle,
					MinimumSize = new Size(160, 0),
					Margin = new Padding(3, 5, 8, 4)
				};
				// Text is committed when focus leaves or on Enter, not on each keystroke, so
				// partial typing is never written.
				box.Leave += (_, _) => Commit(setting, box);
				box.KeyDown += (_, e) => {
					if (e.KeyCode == Keys.Enter) {
						Commit(setting, box);
						e.SuppressKeyPress = true;
					}
				};
				input = box;
				break;
			}
		case SettingKind.Number: {
				var numeric = new NumericUpDown {
					Width = 100,
					BorderStyle = BorderStyle.FixedSingle,
					Margin = new Padding(3, 5, 3, 4),
					Maximum = setting.Maximum
				};
				numeric.ValueChanged += (_, _) => Commit(setting, numeric);
				// With a unit, the numeric control is wrapped together with a label tagged "unit";
				// StyleInputs mutes that tag, and Bind enables or disables only the non-label
				// child.
				input = setting.Unit is null
					? numeric
					: new FlowLayoutPanel {
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink,
						Dock = DockStyle.Fill,
						WrapContents = true,
						Margin = Padding.Empty,
						Controls = {
							numeric,
							new Label {
								Text = setting.Unit,
								AutoSize = true,
								Margin = new Padding(6, 9, 3, 4),
								Tag = "unit"
							}
						}
					};
				break;
			}
		default: {
				var combo = new RENDAREN.UI.WinForms.RendarenComboBox {
					DropDownStyle = ComboBoxStyle.DropDownList,
					Anchor = AnchorStyles.Left | AnchorStyles.Right,
					MinimumSize = new Size(160, 0),
					Margin = new Padding(3, 5, 8, 4)
				};
				// SelectionChangeCommitted fires for user choices, not for the SelectedItem
				// assignment in Fill.
				combo.SelectionChangeCommitted += (_, _) => Commit(setting, combo);
				input = combo;
				break;
			}
		}
		grid.Controls.Add(label, 0, rowIndex);
		grid.Controls.Add(input, 1, rowIndex);
		if (setting.Hint is not null) {
			tips.SetToolTip(label, setting.Hint);
			tips.SetToolTip(input, setting.Hint);
		}
		rows.Add(new Row(setting, label, input));
	}

	/// <summary>
	/// OnDefault settings live on the entry named by the working store's DefaultId; a null result
	/// disables the row in Bind and blocks Commit.
	/// </summary>
	private BcdEntry? Target(BootSetting setting) =>
		setting.OnDefault ? session?.Working.Find(session.Working.DefaultId) : session?.Working.Find(entryId);

	public void Bind() {
		if (session is null)
			return;
		binding = true;
		try {
			foreach (var row in rows) {
				var target = Target(row.Setting);
				var active = !readOnly && target is not null;
				if (row.Input is FlowLayoutPanel panel)
					foreach (Control child in panel.Controls) {
						if (child is not Label)
							child.Enabled = active;
					}
				else
					row.Input.Enabled = active;
				if (target is null)
					continue;
				var value = session.Working.Effective(target, row.Setting.Type);
				switch (row.Setting.Kind) {
				case SettingKind.Text:
					// A focused text box is left alone so that a rebind does not overwrite what
					// the user is typing.
					if (!row.Input.Focused)
						((TextBox)row.Input).Text = (value as BcdString)?.Value ?? "";
					break;
				case SettingKind.Boolean:
					((CheckBox)row.Input).Checked = value is BcdBoolean flag ? flag.Value : row.Setting.Default;
					break;
				case SettingKind.Number: {
						var numeric = row.Input as NumericUpDown ?? row.Input.Controls.OfType<NumericUpDown>().Single();
						var max = numeric.Maximum;
						// The stored integer is divided by Scale and clamped to Maximum: with
						// Scale 1000, a stored 30000 shows 30 and 1500 shows 1, because ulong
						// division truncates; a missing integer shows 0.
						numeric.Value = Math.Min(max, ((value as BcdInteger)?.Value / row.Setting.Scale) ?? 0);
						break;
					}
				default:
					Fill((ComboBox)row.Input, row.Setting, target, value);
					break;
				}
				var changed = Changed(row.Setting);
				var ink = row.Label ?? row.Input;
				ink.ForeColor = changed ? accent : text;
				// The bold font is created once and then reused for every changed row.
				ink.Font = changed ? bold ??= new Font(Font, FontStyle.Bold) : Font;
			}
		}
		finally {
			binding = false;
		}
	}

	private bool Changed(BootSetting setting) {
		if (session is null)
			return false;
		var target = Target(setting);
		if (target is null)
			return false;
		// Compares the Original store with the working one by id; an entry absent from Original
		// counts as changed.
		var before = session.Original.Find(target.Id);
		bool Differs(uint type) =>
			before is null || !BcdValue.Same(before[type], target[type]);
		return Differs(setting.Type)
			|| (setting.Kind == SettingKind.SafeMode && Differs(BcdElements.SafeBootAlternateShell));
	}

	private void Fill(ComboBox combo, BootSetting setting, BcdEntry target, BcdValue value) {
		var items = new List<Option>();
		object? current = null;
		switch (setting.Kind) {
		case SettingKind.Choice:
			items.AddRange(setting.Choices.Select(c => new Option(c.Text, c.Value)));
			current = (value as BcdInteger)?.Value;
			// A stored value that matches none of the choices is added as an extra option,
			// labelled by BcdFormat, so it stays selected instead of showing blank.
			if (current is ulong known && setting.Choices.All(c => c.Value != known))
				items.Add(new Option(BcdFormat.Value(session!.Working, target, setting.Type, value), known));
			break;
		case SettingKind.Entry:
			items.AddRange(Candidates(target).Select(e => new Option(EntryText(e), e.Id)));
			current = (value as BcdObjectRef)?.Id;
			break;
		case SettingKind.Once:
			// The leading null option stands for no one-time boot; only the first id of a stored
			// list is selected.
			items.Add(new Option(Strings.Choice_NoOnce, null));
			items.AddRange(Candidates(target).Select(e => new Option(EntryText(e), e.Id)));
			current = (value as BcdObjectList)?.Ids.FirstOrDefault();
			break;
		case SettingKind.SafeMode:
			items.AddRange([
				new Option(Strings.SafeBoot_Off, SafeOff),
				new Option(Strings.SafeBoot_Minimal, SafeMinimal),
				new Option(Strings.SafeBoot_Shell, SafeShell),
				new Option(Strings.SafeBoot_Network, SafeNetwork),
				new Option(Strings.SafeBoot_DsRepair, SafeDsRepair)
			]);
			var mode = value as BcdInteger;
			// No element maps to SafeOff, and stored 0 with a true alternate-shell flag maps to
			// SafeShell; any other value is cast straight to int, so 0, 1 and 2 pick minimal,
			// network and DS repair.
			current = mode is null
				? SafeOff
				: mode.Value == 0 && session!.Working.Effective(target, BcdElements.SafeBootAlternateShell) is BcdBoolean flag && flag.Value
					? SafeShell
					: (int)mode.Value;
			break;
		}
		combo.BeginUpdate();
		combo.Items.Clear();
		combo.Items.AddRange(items.ToArray());
		// String ids are matched with BcdIds.Equal as well as plain equality; with no match the
		// combo is left with no selection.
		combo.SelectedItem = items.FirstOrDefault(o => Equals(o.Value, current) ||
			(o.Value is string given && current is string known && BcdIds.Equal(given, known)));
		combo.EndUpdate();
	}

	/// <summary>
	/// New entries show their session alias, and the entry whose id equals CurrentId gets a
	/// {current} suffix.
	/// </summary>
	private string EntryText(BcdEntry entry) =>
		BcdTypes.Title(entry) + (session!.IsNew(entry.Id)
			? " " + session.Alias(entry.Id)
			: BcdIds.Equal(entry.Id, session.Working.CurrentId) ? " {current}" : "");

	private IEnumerable<BcdEntry> Candidates(BcdEntry manager) {
		var working = session!.Working;
		// For a firmware boot manager, FirmwareOrder entries come first, then firmware
		// applications not in that order; ids that Find cannot resolve are dropped by OfType.
		if (manager.Kind == BcdObjectKind.FirmwareBootManager)
			return working.FirmwareOrder.Select(working.Find).OfType<BcdEntry>()
				.Concat(working.Entries.Where(e => e.Kind == BcdObjectKind.FirmwareApplication
					&& !working.FirmwareOrder.Any(id => BcdIds.Equal(id, e.Id))));
		// Otherwise the display and tools menu entries come first, followed by entries of the
		// listed kinds that are not already in the menu.
		var menu = working.DisplayOrder.Concat(working.ToolsOrder).Select(working.Find).OfType<BcdEntry>().ToList();
		return menu.Concat(working.Entries.Where(e =>
			e.Kind is BcdObjectKind.OtherApplication or BcdObjectKind.Inherited
			or BcdObjectKind.FirmwareApplication or BcdObjectKind.MemoryDiagnostics or BcdObjectKind.Resume
			&& !menu.Contains(e)));
	}

	private void Commit(BootSetting setting, Control input) {
		// Ignores events raised during Bind, in read-only mode, or when the target entry cannot be
		// found.
		if (binding || readOnly || session is null || Target(setting) is not { } target)
			return;
		var id = target.Id;
		switch (setting.Kind) {
		case SettingKind.Text: {
				var value = input.Text.Trim();
				// Blank text is never written; Bind runs instead.
				if (value.Length > 0)
					session.Set(id, setting.Type, new BcdString(value));
				else
					Bind();
				break;
			}
		case SettingKind.Boolean:
			SetBoolean(target, setting.Type, ((CheckBox)input).Checked, setting.Default);
			break;
		case SettingKind.Number: {
				// Multiplies back by Scale, so 45 with Scale 1000 stores 45000; zero passes null
				// when ZeroRemoves is set.
				var value = (ulong)((NumericUpDown)input).Value * setting.Scale;
				session.Set(id, setting.Type, value == 0 && setting.ZeroRemoves ? null : new BcdInteger(value));
				break;
			}
		case SettingKind.Choice:
			session.Set(id, setting.Type, ((ComboBox)input).SelectedItem is Option choice && choice.Value is ulong known
				? new BcdInteger(known) : null);
			break;
		case SettingKind.Entry:
			if (((ComboBox)input).SelectedItem is Option { Value: string entry })
				session.Set(id, setting.Type, new BcdObjectRef(entry));
			break;
		case SettingKind.Once:
			session.SetBootSequence(id, ((ComboBox)input).SelectedItem is Option { Value: string once } ? once : null);
			break;
		case SettingKind.SafeMode: {
				// SafeShell is written as SafeBoot 0 plus a true alternate-shell flag; SafeOff
				// passes null for SafeBoot and sets the flag to false.
				var mode = ((ComboBox)input).SelectedItem is Option { Value: int value } ? value : SafeOff;
				session.Set(id, BcdElements.SafeBoot, mode == SafeOff
					? null
					: new BcdInteger((ulong)(mode == SafeShell ? SafeMinimal : mode)));
				SetBoolean(target, BcdElements.SafeBootAlternateShell, mode == SafeShell, false);
				break;
			}
		}
	}

	/// <summary>
	/// Works out the value the entry would have without this element by calling Effective on a
	/// clone with the element removed, using fallback when that result is not a boolean. If the new
	/// value equals it and Original did not store the element, null is passed so no redundant
	/// element is written: unchecking a Default-false setting that was never stored passes null,
	/// not false.
	/// </summary>
	private void SetBoolean(BcdEntry target, uint type, bool value, bool fallback) {
		var before = session!.Original.Find(target.Id);
		var without = target.Clone();
		without.Elements.Remove(type);
		var implicitValue = session.Working.Effective(without, type)
			is BcdBoolean flag ? flag.Value : fallback;
		var stored = before?[type] != null;
		session.Set(target.Id, type, value == implicitValue && !stored ? null : new BcdBoolean(value));
	}

	/// <summary>
	/// Colours are stored first because StyleInputs and Bind read them.
	/// </summary>
	public void ApplyPalette(ThemePalette value) {
		surface = value.Surface;
		text = value.Text;
		muted = value.Muted;
		accent = value.Accent;
		BackColor = surface;
		ForeColor = text;
		grid.BackColor = surface;
		empty.ForeColor = muted;
		StyleInputs();
		Bind();
	}

	private void StyleInputs() {
		// Descendants recurses so that unit labels inside a FlowLayoutPanel are reached too.
		foreach (var control in Descendants(grid)) {
			if (control is Label label && label.Tag is "unit")
				label.ForeColor = muted;
			else if (control is Label or CheckBox)
				control.ForeColor = text;
		}
	}

	private static IEnumerable<Control> Descendants(Control root) {
		foreach (Control child in root.Controls) {
			yield return child;
			foreach (var descendant in Descendants(child))
				yield return descendant;
		}
	}

	/// <summary>
	/// The tooltip and the lazily created bold font are disposed here; the grid and its children go
	/// through the base Control disposal.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing) {
			tips.Dispose();
			bold?.Dispose();
		}
		base.Dispose(disposing);
	}
}
