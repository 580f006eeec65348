/*
 * A modal dialog for describing a new boot entry. The user picks one of three kinds with radio
 * buttons, and ShowKind shows the matching input panel and note. SuggestName fills in the entry
 * name until the user types one. Add runs Validate, which either builds a NewEntryRequest and
 * closes the dialog with OK, or writes a message into the error label and returns null. Choose
 * runs the same path without the dialog being shown, and the Error and SuggestedName properties
 * expose the outcome.
 */
using RENDAREN.UI.WinForms;

namespace RENDAREN.Boot;

/// <summary>
/// Collects what a new boot entry needs: a mounted Windows volume, a VHD file on a mounted volume, or an EFI file
/// on the system partition, plus a name and whether the entry becomes the default.
/// </summary>
internal sealed class NewEntryDialog : RendarenDialog
{
	private readonly RadioButton windows = new() { Text = Strings.NewEntry_Windows, AutoSize = true };
	private readonly RadioButton vhd = new() { Text = Strings.NewEntry_Vhd, AutoSize = true };
	private readonly RadioButton efi = new() { Text = Strings.NewEntry_Efi, AutoSize = true };

	private readonly RendarenComboBox volumeList = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 470 };
	private readonly TextBox vhdPath = new() { Width = 380 };
	private readonly RendarenButton browse = new() { Text = Strings.NewEntry_Browse, AutoSize = true };
	private readonly RendarenComboBox efiPath = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 470 };
	private readonly TextBox name = new() { Width = 470 };
	private readonly CheckBox makeDefault = new() { Text = Strings.NewEntry_MakeDefault, AutoSize = true };
	private readonly Label note = new() { AutoSize = false, Width = 470, Height = 52 };
	private readonly Label error = new() { AutoSize = false, Width = 470, Height = 36 };

	private readonly Panel windowsPanel = new() { AutoSize = true };
	private readonly Panel vhdPanel = new() { AutoSize = true };
	private readonly Panel efiPanel = new() { AutoSize = true };
	/// <summary>
	/// Device and letter pairs that Validate uses to turn the drive-letter prefix of a VHD path
	/// into a partition device, so each Letter is compared against the first two characters, such
	/// as "D:".
	/// </summary>
	private readonly IReadOnlyList<(string Device, string Letter)> letters;
	/// <summary>
	/// nameEdited becomes true as soon as the name box changes from anything other than
	/// SuggestName, and after that no more names are suggested.
	/// </summary>
	private bool nameEdited;
	private bool settingName;

	public NewEntryDialog(BcdSnapshot snapshot, IReadOnlyList<WindowsVolume> volumes, IReadOnlyList<string> efiFiles, IReadOnlyList<(string Device, string Letter)> letters)
	{
		this.letters = letters;
		Text = Strings.NewEntry_Title;
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;
		ShowInTaskbar = false;
		Font = SystemFonts.MessageBoxFont!;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowOnly;
		Padding = new Padding(16);

		var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };

		foreach (var v in volumes)
			volumeList.Items.Add(new Option(
				$"{v.Letter} – {v.Name}{(v.Version is null ? "" : $" ({v.Version})")}{(v.Existing is null ? "" : $" · {string.Format(Strings.NewEntry_Existing, v.Existing)}")}", v));
		// Preselects the first volume that no loader entry boots yet. FindIndex gives -1 when
		// every volume already has one, and Math.Max turns that into 0, so the first volume is
		// picked.
		if (volumeList.Items.Count > 0)
			volumeList.SelectedIndex = Math.Max(0, volumes.ToList().FindIndex(v => v.Existing is null));

		efiPath.Items.AddRange(efiFiles.Cast<object>().ToArray());
		// Prefers the first shimx64.efi in the list, otherwise the first file.
		if (efiFiles.Count > 0)
			efiPath.SelectedIndex = Math.Max(0, efiFiles.ToList().FindIndex(f => f.EndsWith("shimx64.efi", StringComparison.OrdinalIgnoreCase)));

		// --- Windows ---
		Stack(windowsPanel, Caption(Strings.NewEntry_Volume), volumes.Count > 0 ? volumeList : Caption(Strings.NewEntry_NoVolumes));

		// --- VHD ---
		var vhdRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		vhdRow.Controls.AddRange(new Control[] { vhdPath, browse });
		Stack(vhdPanel, Caption(Strings.NewEntry_VhdFile), vhdRow);

		// --- EFI ---
		Stack(efiPanel, Caption(Strings.NewEntry_EfiFile), efiPath);
		// EFI entries are offered only on UEFI firmware whose boot manager runs from a partition
		// device; a null BootManager makes the pattern false.
		efi.Enabled = snapshot.Uefi && snapshot.BootManager?[BcdElements.ApplicationDevice] is BcdDevice { DeviceType: BcdDeviceType.Partition };

		// --- Footer ---
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 470, Margin = new Padding(0, 10, 0, 0) };
		var add = new RendarenButton { Text = Strings.NewEntry_Add, AutoSize = true, MinimumSize = new Size(110, 30) };
		var cancel = new RendarenButton { Text = Strings.Apply_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(110, 30) };
		buttons.Controls.AddRange(new Control[] { cancel, add });

		panel.Controls.AddRange(new Control[]
		{
			windows, vhd, efi,
			Spacer(),
			windowsPanel, vhdPanel, efiPanel,
			Caption(Strings.NewEntry_Name), name, makeDefault, note, error, buttons,
		});
		Controls.Add(panel);
		AcceptButton = add;
		CancelButton = cancel;

		// ---- wiring
		foreach (var radio in new RadioButton[] { windows, vhd, efi })
			radio.CheckedChanged += (_, _) => { if (radio.Checked) ShowKind(); };

		// Each source control re-suggests the name, but SuggestName returns early once the user
		// has typed a name.
		volumeList.SelectedIndexChanged += (_, _) => SuggestName();
		efiPath.TextChanged += (_, _) => SuggestName();
		vhdPath.TextChanged += (_, _) => SuggestName();
		name.TextChanged += (_, _) => { if (!settingName) nameEdited = true; };

		browse.Click += (_, _) =>
		{
			using var pick = new OpenFileDialog { Filter = Strings.NewEntry_VhdFilter + " (*.vhdx;*.vhd)|*.vhdx;*.vhd" };
			if (pick.ShowDialog(this) == DialogResult.OK) vhdPath.Text = pick.FileName;
		};

		add.Click += (_, _) =>
		{
			NewEntryRequest? request = Validate();
			if (request is not null)
			{
				Result = request;
				DialogResult = DialogResult.OK;
			}
		};

		(volumes.Count > 0 || !efi.Enabled ? windows : efi).Checked = true;
		ShowKind();
	}

	public NewEntryRequest? Result { get; private set; }

	private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(0, 8, 0, 2) };
	private static Control Spacer() => new() { Height = 2, Width = 1 };

	private static void Stack(Panel panel, params Control[] controls)
	{
		var row = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		row.Controls.AddRange(controls);
		panel.Controls.Add(row);
	}

	private sealed record Option(string Text, WindowsVolume Volume)
	{
		public override string ToString() => Text;
	}

	/// <summary>
	/// With no radio checked the kind falls back to WindowsPartition, and EFI wins over VHD if both
	/// read as checked.
	/// </summary>
	private NewEntryKind Kind => efi.Checked ? NewEntryKind.EfiApplication : vhd.Checked ? NewEntryKind.WindowsVhd : NewEntryKind.WindowsPartition;

	private void ShowKind()
	{
		windowsPanel.Visible = Kind == NewEntryKind.WindowsPartition;
		vhdPanel.Visible = Kind == NewEntryKind.WindowsVhd;
		efiPanel.Visible = Kind == NewEntryKind.EfiApplication;
		note.Text = Kind switch
		{
			NewEntryKind.WindowsVhd => Strings.NewEntry_VhdNote,
			NewEntryKind.EfiApplication => Strings.NewEntry_EfiNote,
			_ => Strings.NewEntry_WindowsNote,
		};
		// Clears any message left over from the previously selected kind.
		error.Text = "";
		SuggestName();
	}

	private void SuggestName()
	{
		if (nameEdited) return;

		string suggested = Kind switch
		{
			NewEntryKind.WindowsPartition when volumeList.SelectedItem is Option o => $"{o.Volume.Name} ({o.Volume.Letter})",
			NewEntryKind.WindowsVhd when vhdPath.Text.Trim() is { Length: > 0 } path => $"Windows ({Path.GetFileName(path)})",
			NewEntryKind.EfiApplication when efiPath.Text.Trim().Split('\\', StringSplitOptions.RemoveEmptyEntries) is [_, var dir, _, ..] => dir,
			_ => name.Text,
		};

		// Raised while writing the box so the TextChanged handler does not mark the name as
		// user-edited.
		settingName = true;
		name.Text = suggested;
		settingName = false;
	}

	private NewEntryRequest? Validate()
	{
		string title = name.Text.Trim();
		if (title.Length == 0) return Fail(Strings.NewEntry_NameMissing);

		switch (Kind)
		{
			case NewEntryKind.WindowsPartition:
				if (volumeList.SelectedItem is not Option { Volume: var volume }) return Fail(Strings.NewEntry_NoVolumes);
				// The entry points at the chosen volume's device path; the EFI file argument is
				// null for this kind.
				return new NewEntryRequest(Kind, title, new BcdDevice(BcdDeviceType.Partition) { Path = volume.Device }, null, makeDefault.Checked);

			case NewEntryKind.WindowsVhd:
			{
				string file = vhdPath.Text.Trim();
				(string Device, string Letter) mounted = file.Length > 2 && file[1] == ':'
					? letters.FirstOrDefault(l => string.Equals(l.Letter, file[..2], StringComparison.OrdinalIgnoreCase))
					: default;

				if (mounted.Device is null || !File.Exists(file) || Path.GetExtension(file).ToLowerInvariant() is not ".vhd" and not ".vhdx")
					return Fail(Strings.NewEntry_InvalidVhd);

				// The file path loses its two-character drive prefix and is kept relative to the
				// parent partition: for "D:\vms\win.vhdx" the Path is "\vms\win.vhdx" on the
				// device mapped to "D:".
				return new NewEntryRequest(Kind, title,
					new BcdDevice(BcdDeviceType.File) { Vhd = true, Path = file[2..], Parent = new BcdDevice(BcdDeviceType.Partition) { Path = mounted.Device } },
					null, makeDefault.Checked);
			}

			default:
			{
				string file = efiPath.Text.Trim();
				// Only the form is checked, not existence: the path must start at the partition
				// root with a backslash and end in .efi. It is passed on as a string with no
				// device.
				if (!file.StartsWith('\\') || !file.EndsWith(".efi", StringComparison.OrdinalIgnoreCase)) return Fail(Strings.NewEntry_InvalidEfi);
				return new NewEntryRequest(Kind, title, null, file, makeDefault.Checked);
			}
		}
	}

	/// <summary>
	/// Sets the controls in the order a user would. Checking a radio runs ShowKind, and the file
	/// text runs SuggestName before the description is applied. A given description raises
	/// nameEdited because settingName is false. Result is null after a failed validation, and Error
	/// then holds the message.
	/// </summary>
	internal void Choose(NewEntryKind kind, string? vhdFile = null, string? efiFile = null, string? description = null, bool makeDefault = false)
	{
		(kind == NewEntryKind.EfiApplication ? efi : kind == NewEntryKind.WindowsVhd ? vhd : windows).Checked = true;
		if (vhdFile is not null) vhdPath.Text = vhdFile;
		if (efiFile is not null) efiPath.Text = efiFile;
		if (description is not null) name.Text = description;
		this.makeDefault.Checked = makeDefault;
		Result = Validate();
	}

	internal string Error => error.Text;
	internal string SuggestedName => name.Text;

	/// <summary>
	/// Returns null so that Validate can return a failure in a single statement.
	/// </summary>
	private NewEntryRequest? Fail(string message)
	{
		error.ForeColor = Palette.Danger;
		error.Text = message;
		return null;
	}
}
