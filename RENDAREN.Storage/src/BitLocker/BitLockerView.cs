/*
 * Shows BitLocker volumes for the drive letters handed to ShowDrive, next to the selected volume's
 * facts and key protectors. Reload is the central path: it asks the backend whether management is
 * possible, switches the layout through ConfigureLayout, and then fills the volume list either
 * from the shell state of each letter or from backend.Read. A change in selection flows through
 * ShowSelected into the facts and protector lists and then into UpdateButtons. Every action runs
 * through Act, which confirms, calls the backend, reports errors and reloads. The fields letters,
 * all, pendingVolume and managementLayout carry state between these calls, and nothing appears
 * until ShowDrive has supplied letters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Storage.BitLocker
{
    // One volume list next to the selected volume's details. On a machine without administrator rights this degrades to a
    // read-only overview instead of showing empty frames.
    public sealed class BitLockerView : UserControl, IPaletteAware
    {
        private readonly IBitLockerBackend backend;
        private readonly BitLockerPrompts prompts;
        /// <summary>
        /// A volume asked for through SelectVolume before the list held any items; Reload tries it
        /// again after filling the list, and it is dropped once it matches or once the list had
        /// items and none matched.
        /// </summary>
        private string? pendingVolume;
        /// <summary>
        /// Null until ConfigureLayout first runs, then true or false for the layout in place; this
        /// lets ConfigureLayout skip rebuilding when the rights have not changed, and lets
        /// FitShellStatusColumn act only in the read-only layout.
        /// </summary>
        private bool? managementLayout;
        public BitLockerView() : this(new WmiBitLockerBackend(), new BitLockerPrompts()) { }

        /// <summary>
        /// All three lists come from List(): details view, a single selection, and a selection that
        /// stays visible when the list loses focus.
        /// </summary>
        private readonly ListView volumes = List(), facts = List(), protectors = List();
        private readonly Label note = new() { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(6, 6, 6, 0) };
        private readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        private readonly RendarenButton enable = Action(BitLockerTexts.Enable),
                                   suspend = Action(BitLockerTexts.Suspend),
                                   resume = Action(BitLockerTexts.Resume),
                                   decrypt = Action(BitLockerTexts.Decrypt),
                                   recovery = Action(BitLockerTexts.Recovery),
                                   addTpm = Action(BitLockerTexts.AddTpm),
                                   removeProtector = Action(BitLockerTexts.RemoveProtector),
                                   refresh = Action(BitLockerTexts.Refresh);

        /// <summary>
        /// Normalised letters such as "C:", set by ShowDrive; they filter both layouts.
        /// </summary>
        private IReadOnlyList<string> letters = [];
        /// <summary>
        /// The result of the last backend.Read; it is set to empty after a failed read or by
        /// ShowOffline.
        /// </summary>
        private IReadOnlyList<BitLockerVolume> all = [];

        public BitLockerView(IBitLockerBackend backend, BitLockerPrompts prompts)
        {
            this.backend = backend;
            this.prompts = prompts;

            // The facts list holds name/value pairs, so its headers are empty and the header row
            // is hidden.
            facts.Columns.Add("", 220);
            facts.Columns.Add("", 320);
            facts.HeaderStyle = ColumnHeaderStyle.None;
            protectors.Columns.Add(BitLockerTexts.FactProtectors, 220);
            protectors.Columns.Add("ID", 320);

            volumes.Height = 120; volumes.Dock = DockStyle.Top;
            protectors.Height = 120; protectors.Dock = DockStyle.Bottom;
            facts.Dock = DockStyle.Fill;

            actions.Controls.AddRange(new Control[] { enable, suspend, resume, decrypt, recovery, addTpm, removeProtector, refresh });
            // Refresh is left out, so it is the only button without the "storage.bitlocker"
            // permission.
            foreach (var action in new[] { enable, suspend, resume, decrypt, recovery, addTpm, removeProtector })
                action.Permission = "storage.bitlocker";
            // The innermost control first: the note ends up on top, then the buttons, then the volume list.
            Controls.Add(facts);
            Controls.Add(protectors);
            Controls.Add(volumes);
            Controls.Add(actions);
            Controls.Add(note);
            // managementLayout is still null here, so this first call uses the logical sizes
            // unscaled and starts in the read-only layout.
            ConfigureLayout(false);
            // Keeps the shell-state column filling the remaining width whenever the list is
            // resized.
            volumes.ClientSizeChanged += (_, _) => FitShellStatusColumn();
            note.SizeChanged += (_, _) => FitNote();
            note.TextChanged += (_, _) => FitNote();
            note.FontChanged += (_, _) => FitNote();

            // A change of volume rebuilds the details, while a change of protector only affects
            // which buttons are enabled.
            volumes.SelectedIndexChanged += (_, _) => ShowSelected();
            protectors.SelectedIndexChanged += (_, _) => UpdateButtons();
            refresh.Click += (_, _) => Reload();

            enable.Click += (_, _) => Enable();
            suspend.Click += (_, _) => Act(BitLockerTexts.ConfirmSuspend(VolumeName(Selected!)), v => backend.Suspend(v.DeviceId));
            // Resume and adding a TPM protector pass a null confirmation text, so Act runs them
            // without asking.
            resume.Click += (_, _) => Act(null, v => backend.Resume(v.DeviceId));
            decrypt.Click += (_, _) => Act(BitLockerTexts.ConfirmDecrypt(VolumeName(Selected!)), v => backend.Decrypt(v.DeviceId));
            addTpm.Click += (_, _) => Act(null, v => backend.AddTpm(v.DeviceId));
            removeProtector.Click += (_, _) =>
            {
                // The protector is captured at click time, so the ID given to the backend is the
                // one the user chose.
                var p = SelectedProtector;
                if (p is null) return;
                Act(BitLockerTexts.ConfirmRemoveProtector(BitLockerTexts.Protector(p.Type), VolumeName(Selected!)), v => backend.RemoveProtector(v.DeviceId, p.Id));
            };
            recovery.Click += (_, _) =>
            {
                var v = Selected;
                if (v is null) return;
                using var dlg = new RecoveryDialog(backend, prompts, v);
                dlg.ShowDialog(FindForm());
                // The dialogue receives the same backend and prompts as the view.
                Reload(); // a protector may have been added
            };
        }

        /// <summary>
        /// Read-only rows carry no Tag, so in that layout this is always null even while a row is
        /// selected.
        /// </summary>
        public BitLockerVolume? Selected => volumes.SelectedItems.Count == 1 ? volumes.SelectedItems[0].Tag as BitLockerVolume : null;
        private KeyProtector? SelectedProtector => protectors.SelectedItems.Count == 1 ? protectors.SelectedItems[0].Tag as KeyProtector : null;
        /// <summary>
        /// These internal members let code in the same assembly read the view's state and press its
        /// buttons without a user.
        /// </summary>
        internal IReadOnlyList<BitLockerVolume> Shown => volumes.Items.Cast<ListViewItem>().Select(i => i.Tag).OfType<BitLockerVolume>().ToList();
        internal string NoteText => note.Text;
        internal bool CanEnable => enable.Enabled;
        internal bool CanSuspend => suspend.Enabled;
        internal bool CanResume => resume.Enabled;
        internal bool CanDecrypt => decrypt.Enabled;
        internal void ClickEnable() => enable.PerformClick();
        internal void ClickSuspend() => suspend.PerformClick();
        internal void ClickResume() => resume.PerformClick();
        internal void ClickDecrypt() => decrypt.PerformClick();
        internal void SelectProtector(KeyProtectorType type)
        {
            // Selects every protector of the given type and clears the selection from all other
            // rows.
            foreach (ListViewItem item in protectors.Items)
                item.Selected = item.Tag is KeyProtector p && p.Type == type;
        }
        internal void ClickRemoveProtector() => removeProtector.PerformClick();

        // The drive letters the Explorer tab offers; only those are managed here.
        public void ShowDrive(IEnumerable<string> driveLetters)
        {
            // For example, "c:\" becomes "C:", while an entry such as "C" or a volume path, which
            // is not two characters long after trimming, is dropped; duplicates are removed.
            letters = driveLetters.Select(l => l.TrimEnd('\\').ToUpperInvariant()).Where(l => l.Length == 2).Distinct().ToList();
            Reload();
        }

        public void ShowOffline(string message)
        {
            // Clears all data and hides the actions but keeps the current layout; the next
            // ShowDrive or Reload restores the action bar when management is possible.
            letters = [];
            all = [];
            pendingVolume = null;
            volumes.Items.Clear();
            facts.Items.Clear();
            protectors.Items.Clear();
            actions.Visible = false;
            note.Text = message;
        }

        // Whether this view shows that volume; if not, the caller has to handle it itself.
        public bool SelectVolume(string id)
        {
            // Without management rights nothing is selected; the answer depends only on whether
            // the letter is listed, so "d:\" counts when "D:" was passed to ShowDrive.
            if (!backend.CanManage)
                return letters.Contains(id.TrimEnd('\\').ToUpperInvariant());
            // Remembered first, so that a Reload on a still-empty list can select the volume
            // later.
            pendingVolume = id;
            foreach (ListViewItem item in volumes.Items)
            {
                if (item.Tag is BitLockerVolume v && Matches(v, id))
                {
                    item.Focused = item.Selected = true;
                    item.EnsureVisible();
                    pendingVolume = null;
                    return true;
                }
            }
            // The request is kept only while the list is empty, for example before the first
            // Reload; if the list is filled and nothing matches, it is discarded.
            if (volumes.Items.Count > 0) pendingVolume = null;
            return false;
        }

        public void ApplyPalette(ThemePalette palette)
        {
            BackColor = note.BackColor = actions.BackColor = palette.Surface;
            ForeColor = palette.Text;
            note.ForeColor = palette.Muted;
            foreach (var list in new[] { volumes, facts, protectors })
                { list.BackColor = palette.Surface; list.ForeColor = palette.Text; }
            // Every Button in the action bar is given the flat style with the palette's border
            // colour.
            foreach (var button in actions.Controls.OfType<Button>())
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = palette.Surface;
                button.ForeColor = palette.Text;
                button.FlatAppearance.BorderColor = palette.Border;
            }
        }

        // --- Display -------------------------------------------------------------------------------------------------------------------

        private void Reload()
        {
            // The selection is remembered by DeviceId, because the items are rebuilt from scratch.
            var selected = Selected?.DeviceId;
            volumes.Items.Clear();
            facts.Items.Clear();
            protectors.Items.Clear();

            // CanManage is read again on every reload, so a change in rights switches the layout.
            var canManage = backend.CanManage;
            ConfigureLayout(canManage);
            if (!canManage)
            {
                note.Text = BitLockerTexts.NeedsAdministrator;
                // The operating system already knows each drive's state via the shell - read on demand, for the volumes being shown only.
                foreach (var letter in letters)
                {
                    var status = backend.ReadShellStatus(letter);
                    // These rows have no Tag, so Selected stays null and the details and actions
                    // remain empty.
                    volumes.Items.Add(new ListViewItem(new[] { letter, BitLockerTexts.Shell(status) }));
                }
                actions.Visible = false;
                return;
            }
            actions.Visible = true;

            var failed = false;
            // Only the four listed exception types are caught; any other exception leaves Reload
            // at this point.
            try { all = backend.Read(); }
            catch (Exception ex) when (ex is BitLockerException or ManagementException or UnauthorizedAccessException)
            {
                // WMI can also fail for an administrator (namespace not available, COM error) - keep the page usable, only empty.
                note.Text = ex.Message;
                failed = true;
                all = [];
            }
            // Only the volumes shown by this page.
            var shown = all.Where(v => v.DriveLetter is not null && letters.Contains(v.DriveLetter.ToUpperInvariant())).OrderBy(v => v.DriveLetter).ToList();
            // No letters gives NoVolumes, letters without a matching volume give NotEncryptable,
            // and matches give an empty note, which FitNote collapses to a height of 0; after a
            // failure, the error message stays in place.
            if (!failed) note.Text = shown.Count == 0 ? (letters.Count == 0 ? BitLockerTexts.NoVolumes : BitLockerTexts.NotEncryptable) : "";

            foreach (var v in shown)
            {
                // The four cells match the four management columns, and the method cell stays
                // empty for a decrypted volume.
                var item = new ListViewItem(new[] { v.DriveLetter ?? "", Encryption(v), BitLockerTexts.Protection(v), v.IsDecrypted ? "" : BitLockerTexts.Method(v.EncryptionMethod) })
                    { Tag = v };
                this.volumes.Items.Add(item);
                if (v.DeviceId == selected) item.Selected = true;
            }
            // If the previously selected volume is gone, the first row is selected instead.
            if (this.volumes.SelectedItems.Count == 0 && this.volumes.Items.Count > 0) this.volumes.Items[0].Selected = true;
            // A pending request from SelectVolume takes precedence over the restored selection.
            if (pendingVolume is not null) SelectVolume(pendingVolume);
            // Called explicitly so that the details and buttons are rebuilt, or cleared, even when
            // the list ended up empty.
            ShowSelected();
        }


        // The same view serves both cases: with administrator rights the full management layout, without them only the shell state
        // next to each drive letter.
        private void ConfigureLayout(bool canManage)
        {
            if (managementLayout == canManage) return;
            var initial = managementLayout is null;
            // The first setup runs before the control has been scaled and takes the logical sizes as they are; later switches
            // convert them to the current DPI.
            int Px(int value) => initial ? value : this.LogicalToDeviceUnits(value);
            managementLayout = canManage;
            SuspendLayout();
            volumes.BeginUpdate();
            try
            {
                volumes.Columns.Clear();
                volumes.Columns.Add(BitLockerTexts.ColumnVolume, Px(80));
                if (canManage)
                {
                    volumes.Columns.Add(BitLockerTexts.ColumnEncryption, Px(150));
                    volumes.Columns.Add(BitLockerTexts.ColumnProtection, Px(100));
                    volumes.Columns.Add(BitLockerTexts.ColumnMethod, Px(130));
                }
                else
                    volumes.Columns.Add(BitLockerTexts.FactShellState, Px(320));
                protectors.Visible = facts.Visible = canManage;
                actions.Visible = canManage;
                // In the read-only layout, the volume list takes the whole area because the
                // details are hidden.
                volumes.Dock = canManage ? DockStyle.Top : DockStyle.Fill;
                if (canManage) volumes.Height = Px(120);
            }
            finally
            {
                volumes.EndUpdate();
                ResumeLayout(true);
            }
            FitShellStatusColumn();
        }

        private void FitShellStatusColumn()
        {
            // Applies only to the two-column shell layout; the management columns keep their fixed
            // widths.
            if (managementLayout != false || volumes.Columns.Count != 2) return;
            // For example, with a client width of 500 and a first column of 80, the state column
            // gets 420; it never drops below 120 logical units.
            volumes.Columns[1].Width = Math.Max(this.LogicalToDeviceUnits(120), volumes.ClientSize.Width - volumes.Columns[0].Width);
        }

        private void FitNote()
        {
            // An empty note collapses to nothing; otherwise the height is the wrapped text height
            // at the current width, and the width is kept at 1 or more so there is always a
            // wrapping width.
            var required = note.Text.Length == 0 ? 0 : note.GetPreferredSize(new Size(Math.Max(1, note.Width), 0)).Height;
            // Setting Height raises SizeChanged, which calls FitNote again; this check ends that
            // loop once the height matches.
            if (note.Height != required) note.Height = required;
        }
        private void ShowSelected()
        {
            facts.Items.Clear();
            protectors.Items.Clear();
            var v = Selected;
            if (v is not null)
            {
                Fact(BitLockerTexts.FactVolumeType, BitLockerTexts.VolumeType(v.VolumeType));
                Fact(BitLockerTexts.FactEncryption, BitLockerTexts.Conversion(v.Conversion));
                // The percentage line appears only when the backend reported a value.
                if (v.EncryptionPercentage is { } percentage) Fact(BitLockerTexts.FactPercentage, percentage + " %");
                Fact(BitLockerTexts.FactProtection, BitLockerTexts.Protection(v));
                if (!v.IsDecrypted)
                {
                    Fact(BitLockerTexts.FactMethod, BitLockerTexts.Method(v.EncryptionMethod));
                }
                Fact(BitLockerTexts.FactLock, BitLockerTexts.Lock(v.Lock));
                if (v.AutoUnlock is { } auto) Fact(BitLockerTexts.FactAutoUnlock, auto ? BitLockerTexts.Yes : BitLockerTexts.No);
                // The TPM line is shown only for operating system volumes.
                if (v.VolumeType == BitLockerVolumeType.OperatingSystem) Fact(BitLockerTexts.FactTpm, v.HasTpm ? BitLockerTexts.Yes : BitLockerTexts.No);
                Fact(BitLockerTexts.FactRecovery, v.HasRecoveryPassword ? BitLockerTexts.Yes : BitLockerTexts.No);
                foreach (var p in v.Protectors)
                    protectors.Items.Add(new ListViewItem(new[] { BitLockerTexts.Protector(p.Type), p.Id }) { Tag = p });
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var v = Selected;
            // With no selection or a locked volume, every action button except refresh is
            // disabled.
            var unlocked = v is not null && v.Lock != BitLockerLock.Locked;
            enable.Enabled = v is not null && v.IsDecrypted && unlocked;
            // Suspending requires an encrypted volume whose protection is currently on.
            suspend.Enabled = unlocked && v is not null && !v.IsDecrypted && v.Protection == BitLockerProtection.On;
            resume.Enabled = unlocked && v!.IsSuspended;
            // Decryption is not offered again while a decryption is already in progress.
            decrypt.Enabled = unlocked && v is not null && !v.IsDecrypted && v.Conversion != BitLockerConversion.DecryptionInProgress;
            recovery.Enabled = unlocked && (v!.HasRecoveryPassword || !v.IsDecrypted);   // an encrypted volume without a recovery password can get one
            // A TPM protector is offered only for an encrypted operating system volume that does
            // not have one yet.
            addTpm.Enabled = unlocked && v is not null && v.VolumeType == BitLockerVolumeType.OperatingSystem && !v.HasTpm && !v.IsDecrypted;
            removeProtector.Enabled = unlocked && SelectedProtector is not null;
        }

        // --- Actions -------------------------------------------------------------------------------------------------------------------

        private void Enable()
        {
            var v = Selected;
            if (v is null) return;
            // An operating system volume never asks for a passphrase.
            var os = v.VolumeType == BitLockerVolumeType.OperatingSystem;
            if (!prompts.Confirm(FindForm(), BitLockerTexts.ConfirmEnable(VolumeName(v), os), BitLockerTexts.Tab)) return;

            string? passphrase = null;
            if (!os)
            {
                // A data volume needs something to unlock it with: ask for a passphrase unless it already has an external key or a
                // passphrase, or can be unlocked automatically.
                if (!v.Protectors.Any(p => p.Type is KeyProtectorType.ExternalKey or KeyProtectorType.Passphrase) && !backend.CanAutoUnlock())
                {
                    passphrase = prompts.AskPassphrase(FindForm(), VolumeName(v));
                    // Returning here means the backend is never called.
                    if (passphrase is null) return;   // cancelled
                }
            }
            // The passphrase stays null for an operating system volume or when an existing
            // protector or auto-unlock makes it unnecessary.
            Act(null, d => backend.Enable(d.DeviceId, passphrase));
        }

        private void Act(string? confirm, Action<BitLockerVolume> action)
        {
            var v = Selected;
            if (v is null) return;
            // A null confirmation text skips the question; declining returns before the backend is
            // called and without a reload.
            if (confirm is not null && !prompts.Confirm(FindForm(), confirm, BitLockerTexts.Tab)) return;
            // Only the listed exception types are shown as an error; any other exception
            // propagates and skips the reload.
            try { action(v); }
            catch (Exception ex) when (ex is BitLockerException or InvalidOperationException or ManagementException or UnauthorizedAccessException)
            {
                prompts.ShowError(FindForm(), ex.Message, BitLockerTexts.ChangeFailed);
            }
            Reload();   // keep the selection
        }

        // --- Texts ---------------------------------------------------------------------------------------------------------------------

        private void Fact(string name, string value) => facts.Items.Add(new ListViewItem(new[] { name, value }));

        private static string Encryption(BitLockerVolume v)
        {
            var text = BitLockerTexts.Conversion(v.Conversion);
            // For example, while converting at 42 % this yields the conversion text followed by "
            // (42 %)"; otherwise it is the conversion text alone.
            return v.IsConverting && v.EncryptionPercentage is { } percentage ? $"{text} ({percentage} %)" : text;
        }

        /// <summary>
        /// Falls back to the DeviceId for a volume without a drive letter.
        /// </summary>
        private static string VolumeName(BitLockerVolume v) => v.DriveLetter ?? v.DeviceId;
        /// <summary>
        /// For example, "c:\" matches drive letter "C:", and a full device ID matches regardless of
        /// case.
        /// </summary>
        private static bool Matches(BitLockerVolume v, string id) => string.Equals(v.DriveLetter, id.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                                                                  || string.Equals(v.DeviceId, id, StringComparison.OrdinalIgnoreCase);

        private static ListView List() => new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.None };
        private static RendarenButton Action(string text) => new() { Text = text, AutoSize = true };
    }
}
