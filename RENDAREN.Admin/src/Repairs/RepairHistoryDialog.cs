/*
 * A WinForms dialog lists the repair transactions read from RepairTransactions.Default, shows the
 * selected one with its steps and rollback history, and passes undo or purge requests back to that
 * store. FileQuarantineRepair is a repair operation that moves a file into a quarantine path and
 * can move it back. Capture serialises a snapshot of both paths to JSON: existence, length,
 * timestamps, attributes, SHA-256 hash and security descriptor. Restore refuses to act unless a
 * fresh snapshot equals the expected after-state. IsApplied and IsRestored decide their results by
 * comparing such snapshots.
 */
using RENDAREN.UI.WinForms;
using System.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.AccessControl;
using System.Windows.Forms;
namespace RENDAREN.Admin.Repairs;
internal sealed class RepairHistoryDialog : RendarenDialog
{
    /// <summary>
    /// The entries list and the list box items share indexes, so Selected only works while Reload
    /// keeps the two in step.
    /// </summary>
    private readonly RepairTransactions store; private readonly ListBox list; private readonly TextBox details; private readonly RendarenButton undo, purge; private readonly Label storage; private IReadOnlyList<RepairTransaction> entries;
    public RepairHistoryDialog(Color background, Color foreground)
    {
        store=RepairTransactions.Default;
        list=new ListBox{Dock=DockStyle.Left,Width=310}; details=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
        undo=new RendarenButton{Text=Strings.Repair_Undo,AutoSize=true}; purge=new RendarenButton{Text=Strings.Repair_Purge,AutoSize=true}; storage=new Label{Dock=DockStyle.Top,Height=47,Padding=new Padding(8,7,8,5),AutoEllipsis=true}; entries=Array.Empty<RepairTransaction>();
        Text=Strings.Repair_History; Width=960; Height=580; StartPosition=FormStartPosition.CenterParent; Font=new Font("Segoe UI",9.5f); BackColor=background; ForeColor=foreground;
        list.BackColor=details.BackColor=background; list.ForeColor=details.ForeColor=foreground; foreach(var b in new[]{undo,purge}){b.BackColor=background;b.ForeColor=foreground;b.FlatStyle=FlatStyle.Flat;}
        // Details is added before the other docked controls so it is docked last and fills the
        // space left by the list, storage label and button bar.
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=46,Padding=new Padding(6)}; storage.Text=string.Format(Strings.Repair_StorageLocation,store.DirectoryPath); storage.BackColor=background;storage.ForeColor=foreground; actions.Controls.AddRange(new Control[]{undo,purge}); Controls.Add(details); Controls.Add(list); Controls.Add(storage); Controls.Add(actions);
        // Reload runs after the handlers are attached, so selecting the first entry raises
        // SelectedIndexChanged and fills the details pane and button states.
        list.SelectedIndexChanged += (_, _) => ShowEntry(); undo.Click += (_, _) => Act(false); purge.Click += (_, _) => Act(true); Reload();
    }
    /// <summary>
    /// Clearing the items resets the selection to -1, so setting index 0 always fires ShowEntry;
    /// with no entries no event fires, so ShowEntry is called directly to show the empty text and
    /// disable both buttons.
    /// </summary>
    private void Reload() { entries = store.Read(); list.Items.Clear(); foreach(var e in entries) list.Items.Add($"{e.At.LocalDateTime:g} · {e.Reason}"); if(entries.Count>0) list.SelectedIndex=0; else ShowEntry(); }
    private RepairTransaction Selected => list.SelectedIndex is < 0 ? null : entries[list.SelectedIndex];
    private void ShowEntry()
    {
        var e=Selected;
        // Undo stays available while any reversible step with a captured before/after has not been rolled back
        // successfully, so a partially applied group can still be undone.
        undo.Enabled=e!=null&&!e.Purged&&e.Status!=RepairStatus.Interrupted&&e.Steps.Any(s=>s.Reversible&&s.Before!=null&&s.After!=null&&s.Rollbacks.LastOrDefault()?.Succeeded!=true);
        // Purge is enabled only once an entry is at least as old as the store's retention; with a
        // 30-day retention, a 10-day-old entry keeps it disabled.
        purge.Enabled=e!=null&&!e.Purged&&DateTimeOffset.UtcNow-e.At>=store.Retention;
        // The ignored-storage banner appears only in the empty-selection text, because the details
        // branch for an entry does not use it.
        string banner=store.UntrustedLegacyDirectory is {} legacy?string.Format(Strings.Repair_StorageIgnored,legacy)+Environment.NewLine+Environment.NewLine:"";
        // Each step's undo label shows Restored if its last rollback succeeded, otherwise Not
        // reversible under the same conditions that disable the Undo button, otherwise Available.
        details.Text=e==null?banner+Strings.Repair_Empty:$"{e.Id}\r\n{e.At.LocalDateTime:g}\r\n{e.Finding}\r\n{e.Reason}\r\n{e.Evidence}\r\n{Strings.Repair_State}: {State(e.Status)}\r\n{string.Join("\r\n\r\n",e.Steps.Select(s=>$"{Description(s)}\r\n{s.Target}\r\n{Strings.Repair_State}: {State(s.Status)}\r\n{Strings.Repair_Undo}: {(s.Rollbacks.LastOrDefault()?.Succeeded==true?Strings.Repair_Restored:e.Purged||e.Status==RepairStatus.Interrupted||!s.Reversible||s.Before==null||s.After==null?Strings.Repair_NotReversible:Strings.Repair_Available)}\r\n{s.Error}\r\n{string.Join("\r\n",s.Rollbacks.Select(r=>$"{r.At.LocalDateTime:g} · {Strings.Repair_Undo}: {(r.Succeeded?Strings.Repair_Restored:State(r.Status)+": "+r.Error)}"))}"))}\r\n\r\n{Strings.Repair_Retention}";
    }
    /// <summary>
    /// Looks up a resource named after the enum value and falls back to the enum name when none
    /// exists.
    /// </summary>
    private static string State(RepairStatus state)=>Strings.ResourceManager.GetString("Repair_State_"+state) ?? state.ToString();
    /// <summary>
    /// Unknown step kinds are shown as their raw kind string.
    /// </summary>
    private static string Description(RepairStep step)=>step.Kind switch {"file-quarantine"=>Strings.Repair_File,"registry-value"=>Strings.Repair_Registry,"service-start"=>Strings.Repair_Service,_=>step.Kind};
    private void Act(bool permanent)
    {
        // The permission check runs before the confirmation prompt, so a refused user is never
        // asked to confirm.
        if(!RendarenPermissions.Demand(this,"admin.write",Text))return;
        // The second button, No, is the default, so pressing Enter does not confirm.
        var e=Selected; if(e==null || RendarenMessageBox.Show(this,permanent?Strings.Repair_ConfirmPurge:Strings.Repair_ConfirmUndo,Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        try{
            // The list is reloaded only after a successful call; on an exception its message is
            // shown and the old entries stay displayed.
            if(permanent)store.Purge(e.Id); else store.Undo(e.Id);
            Reload();
        }catch(Exception x){RendarenMessageBox.Show(this,x.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
}
public sealed class FileQuarantineRepair : IRepairOperation
{
    /// <summary>
    /// Decides whether TrustSource builds a TrustedCheckFiles scope; the public constructor takes
    /// it from DiagnosticRunner.IsElevated.
    /// </summary>
    private readonly bool trustedSource;
    public FileQuarantineRepair(string source, string quarantine) : this(source, quarantine, DiagnosticRunner.IsElevated) {}
    /// <summary>
    /// Both paths are made absolute so SameVolume compares real roots and every later call acts on
    /// the same files.
    /// </summary>
    internal FileQuarantineRepair(string source, string quarantine, bool trustedSource) { Target=Path.GetFullPath(source); Request=Path.GetFullPath(quarantine); this.trustedSource=trustedSource; }
    /// <summary>
    /// A missing file is recorded as new(false), so every other field keeps its default and two
    /// missing files compare equal.
    /// </summary>
    private sealed record FileState(bool Exists, long Length=0, long Created=0, long Modified=0, FileAttributes Attributes=0, string Hash="", string Security="");
    private sealed record State(FileState Source, FileState Quarantine);
    public string Kind=>"file-quarantine";
    public string Target {get;} public string Request {get;} public bool Reversible=>true;
    public string Capture() { using var _=TrustSource(); return System.Text.Json.JsonSerializer.Serialize(new State(Describe(Target),Describe(Request))); }
    /// <summary>
    /// Returns null when the source is not trusted, which the callers' using statements accept;
    /// when validating the existing file's ACL throws, the scope is disposed before the exception
    /// is rethrown.
    /// </summary>
    private TrustedCheckFiles TrustSource()
    {
        if (!trustedSource) return null;
        var trusted = new TrustedCheckFiles(Path.GetDirectoryName(Target), allowChildWrites: true);
        try { if (File.Exists(Target)) TrustedCheckFiles.ValidateFile(new FileInfo(Target).GetAccessControl()); return trusted; }
        catch { trusted.Dispose(); throw; }
    }

    private static FileState Describe(string path)
    {
        // The pin is taken before SafePath and held until the snapshot has been read.
        using var _ = new PathPins(path);
        RepairTransactions.SafePath(path);
        if (!File.Exists(path)) return new(false);
        // The stream allows only other readers, so the length and hash both come from one open
        // handle that no writer can change during hashing.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var info = new FileInfo(path);
        // Timestamps are stored as UTC ticks and the hash as uppercase hex; the descriptor holds
        // the access, owner and group sections.
        return new(true, file.Length, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks, info.Attributes, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)),
            file.GetAccessControl().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access|System.Security.AccessControl.AccessControlSections.Owner|System.Security.AccessControl.AccessControlSections.Group));
    }
    public void Apply()
    {
        // The volume check comes first so a cross-volume pair fails before anything is pinned or
        // moved.
        SameVolume();
        using var _ = TrustSource();
        using var source = new PathPins(Target); using var destination = new PathPins(Request);
        RepairTransactions.SafePath(Target); RepairTransactions.SafePath(Request);
        // The source must exist and the destination must be free; overwrite is false as well, so
        // an existing quarantine file is never replaced.
        if (!File.Exists(Target) || File.Exists(Request)) throw new IOException(Strings.Repair_Drift);
        File.Move(Target, Request, overwrite: false);
        // Drop the moved file's explicit access rules so it only inherits the quarantine directory's permissions.
        var security = new FileInfo(Request).GetAccessControl();
        // Turns inheritance on without keeping inherited copies; the loop then removes only the
        // explicit rules.
        security.SetAccessRuleProtection(false, false);
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
            security.RemoveAccessRuleSpecific(rule);
        new FileInfo(Request).SetAccessControl(security);
    }
    public void Restore(string before, string expectedAfter)
    {
        SameVolume();
        using var _ = TrustSource();
        using var source = new PathPins(Target); using var destination = new PathPins(Request);
        // Refuse to restore when the files no longer match what the repair left behind.
        if (Capture() != expectedAfter) throw new InvalidOperationException(Strings.Repair_Drift);
        var state = System.Text.Json.JsonSerializer.Deserialize<State>(before)!;
        // The before-state must show the source present and the quarantine path empty, and the
        // source path must still be free now.
        if (!state.Source.Exists || state.Quarantine.Exists || File.Exists(Target)) throw new InvalidOperationException(Strings.Repair_Drift);
        File.Move(Request, Target, overwrite: false);
        // Timestamps are rebuilt from the UTC ticks Describe saved, then the saved attributes are
        // applied.
        File.SetCreationTimeUtc(Target, new DateTime(state.Source.Created, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(Target, new DateTime(state.Source.Modified, DateTimeKind.Utc));
        File.SetAttributes(Target, state.Source.Attributes);
        // Write the source's original access rules back from its captured security descriptor.
        var security = new FileSecurity();
        // Only the access section of the saved descriptor is written back, so owner and group are
        // not restored.
        security.SetSecurityDescriptorSddlForm(state.Source.Security, System.Security.AccessControl.AccessControlSections.Access);
        new FileInfo(Target).SetAccessControl(security);
    }
    // A move across volumes is a copy plus delete, so source and quarantine must share a volume.
    private void SameVolume() { if(!string.Equals(Path.GetPathRoot(Target),Path.GetPathRoot(Request),StringComparison.OrdinalIgnoreCase))throw new IOException(Strings.Repair_CrossVolume); }

    // Applied when the source is gone and the quarantined copy has the original content.
    public bool IsApplied(string before, string actualAfter)
    {
        var expected=System.Text.Json.JsonSerializer.Deserialize<State>(before)!;
        var current=System.Text.Json.JsonSerializer.Deserialize<State>(actualAfter)!;
        // Example: a source with hash H and length 100 and no quarantine file, and later no source
        // and a quarantine file with hash H and length 100, gives true; timestamps and security
        // are not compared here.
        return expected.Source.Exists && !expected.Quarantine.Exists && !current.Source.Exists && current.Quarantine.Exists
            && current.Quarantine.Hash==expected.Source.Hash && current.Quarantine.Length==expected.Source.Length;
    }
    // The auto-inherited DACL flag is ignored when comparing the restored state with the original one.
    public bool IsRestored(string before)
    {
        FileState Normalize(FileState file) {
            // A missing file has an empty descriptor, so it is returned unchanged instead of being
            // parsed.
            if (!file.Exists) return file;
            var security=new System.Security.AccessControl.RawSecurityDescriptor(file.Security);
            security.SetFlags(security.ControlFlags & ~System.Security.AccessControl.ControlFlags.DiscretionaryAclAutoInherited);
            return file with {Security=security.GetSddlForm(System.Security.AccessControl.AccessControlSections.Access|System.Security.AccessControl.AccessControlSections.Owner|System.Security.AccessControl.AccessControlSections.Group)};
        }
        var expected=System.Text.Json.JsonSerializer.Deserialize<State>(before)!;
        var current=System.Text.Json.JsonSerializer.Deserialize<State>(Capture())!;
        // Record equality compares every field, so a restored source must match its original
        // timestamps, attributes, hash, length and normalised descriptor.
        return Normalize(expected.Source)==Normalize(current.Source) && Normalize(expected.Quarantine)==Normalize(current.Quarantine);
    }
}
