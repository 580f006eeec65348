using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Admin
{
    public sealed class TrustedCheckFiles : IDisposable
    {
        const FileSystemRights Mutation = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)] static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int info, out FileAttributeInfo attributes, uint size);
        public TrustedCheckFiles(string directory) : this(directory, false) { }
        readonly List<SafeFileHandle> directories = [];
        internal TrustedCheckFiles(string directory, bool allowChildWrites)
        {
            // Owners and ACLs are validated through kernel32; elsewhere a folder cannot be validated and is refused.
            if (!OperatingSystem.IsWindows()) throw new Win32Exception(50);
            string full = Path.GetFullPath(directory);
            if (full.StartsWith("\\\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(full)!).DriveType is DriveType.Network) throw new UnauthorizedAccessException(RENDAREN.Admin.Strings.Trust_LocalOnly);
            Stack<DirectoryInfo> chain = [];
            for (DirectoryInfo current = new(full); current is not null; current = current.Parent) chain.Push(current);
            try
            {
            while (chain.Count > 0)
            {
                DirectoryInfo current = chain.Pop();
                SafeFileHandle handle = CreateFile(current.FullName, 0x00000001u | 0x00020000u | 0x00000080u, (uint)(allowChildWrites ? 3 : 1), 0, 3, 0x00200000u | 0x02000000u, 0);
                if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
                directories.Add(handle);
                RejectReparse(handle);
                ValidateDirectory(current.GetAccessControl(), chain.Count == 0);
            }
            }
            catch { Dispose(); throw; }
        }
        public string Read(string file)
        {
            using TrustedCheckFiles _ = new(Path.GetDirectoryName(Path.GetFullPath(file))!);
            SafeFileHandle handle = CreateFile(Path.GetFullPath(file), 0x80000000u | 0x00020000u, 1, 0, 3, 0x00200000u, 0);
            if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            using FileStream stream = new(handle, FileAccess.Read);
            RejectReparse(stream.SafeFileHandle);
            Validate(stream.GetAccessControl(), Mutation);
            if (stream.Length > 4 * 1024 * 1024) throw new InvalidDataException(RENDAREN.Admin.Strings.Trust_TooLarge);
            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
        static void RejectReparse(SafeFileHandle handle)
        {
            if (!GetFileInformationByHandleEx(handle, 9, out FileAttributeInfo attributes, (uint)Marshal.SizeOf<FileAttributeInfo>())) throw new Win32Exception(Marshal.GetLastWin32Error());
            if ((attributes.Attributes & 0x400) != 0) throw new UnauthorizedAccessException(RENDAREN.Admin.Strings.Trust_Reparse);
        }
        static void Validate(FileSystemSecurity security, FileSystemRights rights)
        {
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Writers.Contains(owner)) throw new UnauthorizedAccessException(RENDAREN.Admin.Strings.Trust_Owner);
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) && (rule.FileSystemRights & rights) != 0 && rule.IdentityReference is SecurityIdentifier sid && !Writers.Contains(sid)) throw new UnauthorizedAccessException(RENDAREN.Admin.Strings.Trust_Writer);
        }
        internal static void ValidateDirectory(DirectorySecurity security, bool leaf)
            => Validate(security, leaf
                ? FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
                : FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership);
        internal static void ValidateFile(FileSecurity security) => Validate(security, Mutation);
        public void Dispose() { foreach (SafeFileHandle handle in directories.AsEnumerable().Reverse()) handle.Dispose(); directories.Clear(); }
        static readonly SecurityIdentifier[] Writers = [new(WellKnownSidType.LocalSystemSid, null), new(WellKnownSidType.BuiltinAdministratorsSid, null), new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")];
        struct FileAttributeInfo { public uint Attributes, Tag; }
    }
}

namespace RENDAREN.Admin
{
    [GeneratedCode("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [DebuggerNonUserCode]
    internal class Strings
    {
        static ResourceManager resourceMan;
        static CultureInfo resourceCulture;
        internal Strings() { }
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager => resourceMan ??= new("RENDAREN.Admin.Strings", typeof(Strings).Assembly);
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        internal static string Action_Administrator => ResourceManager.GetString("Action_Administrator", resourceCulture);
        internal static string Action_ChangesSystem => ResourceManager.GetString("Action_ChangesSystem", resourceCulture);
        internal static string Action_NeedsAdmin => ResourceManager.GetString("Action_NeedsAdmin", resourceCulture);
        internal static string Action_RunNow => ResourceManager.GetString("Action_RunNow", resourceCulture);
        internal static string Catalog_Duplicate => ResourceManager.GetString("Catalog_Duplicate", resourceCulture);
        internal static string Catalog_InvalidHeader => ResourceManager.GetString("Catalog_InvalidHeader", resourceCulture);
        internal static string Catalog_Unknown => ResourceManager.GetString("Catalog_Unknown", resourceCulture);
        internal static string Catalog_UntrustedOwner => ResourceManager.GetString("Catalog_UntrustedOwner", resourceCulture);
        internal static string Catalog_UntrustedWriter => ResourceManager.GetString("Catalog_UntrustedWriter", resourceCulture);
        internal static string Cli_Checks => ResourceManager.GetString("Cli_Checks", resourceCulture);
        internal static string Cli_NoCheck => ResourceManager.GetString("Cli_NoCheck", resourceCulture);
        internal static string Cli_Run => ResourceManager.GetString("Cli_Run", resourceCulture);
        internal static string Copy_All => ResourceManager.GetString("Copy_All", resourceCulture);
        internal static string Copy_Row => ResourceManager.GetString("Copy_Row", resourceCulture);
        internal static string Copy_Selection => ResourceManager.GetString("Copy_Selection", resourceCulture);
        internal static string Copy_SelectionKey => ResourceManager.GetString("Copy_SelectionKey", resourceCulture);
        internal static string Copy_Value => ResourceManager.GetString("Copy_Value", resourceCulture);
        internal static string Copy_ValueKey => ResourceManager.GetString("Copy_ValueKey", resourceCulture);
        internal static string Credential_Account => ResourceManager.GetString("Credential_Account", resourceCulture);
        internal static string Credential_Cancel => ResourceManager.GetString("Credential_Cancel", resourceCulture);
        internal static string Credential_ClientAccount => ResourceManager.GetString("Credential_ClientAccount", resourceCulture);
        internal static string Credential_ClientHint => ResourceManager.GetString("Credential_ClientHint", resourceCulture);
        internal static string Credential_DomainUserHint => ResourceManager.GetString("Credential_DomainUserHint", resourceCulture);
        internal static string Credential_Other => ResourceManager.GetString("Credential_Other", resourceCulture);
        internal static string Credential_OtherHint => ResourceManager.GetString("Credential_OtherHint", resourceCulture);
        internal static string Credential_Password => ResourceManager.GetString("Credential_Password", resourceCulture);
        internal static string Credential_Run => ResourceManager.GetString("Credential_Run", resourceCulture);
        internal static string Evidence_NoProblems => ResourceManager.GetString("Evidence_NoProblems", resourceCulture);
        internal static string Evidence_ScriptsNotLoaded => ResourceManager.GetString("Evidence_ScriptsNotLoaded", resourceCulture);
        internal static string Export_AllFindings => ResourceManager.GetString("Export_AllFindings", resourceCulture);
        internal static string Export_Failed => ResourceManager.GetString("Export_Failed", resourceCulture);
        internal static string Export_FileName => ResourceManager.GetString("Export_FileName", resourceCulture);
        internal static string Export_Filter => ResourceManager.GetString("Export_Filter", resourceCulture);
        internal static string Export_NextStep => ResourceManager.GetString("Export_NextStep", resourceCulture);
        internal static string Export_Title => ResourceManager.GetString("Export_Title", resourceCulture);
        internal static string External_AccessChk => ResourceManager.GetString("External_AccessChk", resourceCulture);
        internal static string External_Autorunsc => ResourceManager.GetString("External_Autorunsc", resourceCulture);
        internal static string External_Copy => ResourceManager.GetString("External_Copy", resourceCulture);
        internal static string External_Error => ResourceManager.GetString("External_Error", resourceCulture);
        internal static string External_Failed => ResourceManager.GetString("External_Failed", resourceCulture);
        internal static string External_Handle => ResourceManager.GetString("External_Handle", resourceCulture);
        internal static string External_ListDlls => ResourceManager.GetString("External_ListDlls", resourceCulture);
        internal static string External_Matches => ResourceManager.GetString("External_Matches", resourceCulture);
        internal static string External_NoCapture => ResourceManager.GetString("External_NoCapture", resourceCulture);
        internal static string External_NoMatches => ResourceManager.GetString("External_NoMatches", resourceCulture);
        internal static string External_NoSource => ResourceManager.GetString("External_NoSource", resourceCulture);
        internal static string External_NotRepairAuthorization => ResourceManager.GetString("External_NotRepairAuthorization", resourceCulture);
        internal static string External_ProcessSummary => ResourceManager.GetString("External_ProcessSummary", resourceCulture);
        internal static string External_ReadOnly => ResourceManager.GetString("External_ReadOnly", resourceCulture);
        internal static string External_Running => ResourceManager.GetString("External_Running", resourceCulture);
        internal static string External_ServiceAclSummary => ResourceManager.GetString("External_ServiceAclSummary", resourceCulture);
        internal static string External_Source => ResourceManager.GetString("External_Source", resourceCulture);
        internal static string External_Tab => ResourceManager.GetString("External_Tab", resourceCulture);
        internal static string External_Title => ResourceManager.GetString("External_Title", resourceCulture);
        internal static string External_Truncated => ResourceManager.GetString("External_Truncated", resourceCulture);
        internal static string Fact_Finding => ResourceManager.GetString("Fact_Finding", resourceCulture);
        internal static string Fact_State => ResourceManager.GetString("Fact_State", resourceCulture);
        internal static string Filter_All => ResourceManager.GetString("Filter_All", resourceCulture);
        internal static string Filter_Problems => ResourceManager.GetString("Filter_Problems", resourceCulture);
        internal static string Filter_Status => ResourceManager.GetString("Filter_Status", resourceCulture);
        internal static string Health_Description => ResourceManager.GetString("Health_Description", resourceCulture);
        internal static string Health_Name => ResourceManager.GetString("Health_Name", resourceCulture);
        internal static string Jump_ContinueIn => ResourceManager.GetString("Jump_ContinueIn", resourceCulture);
        internal static string Jump_Open => ResourceManager.GetString("Jump_Open", resourceCulture);
        internal static string NextStep_Heading => ResourceManager.GetString("NextStep_Heading", resourceCulture);
        internal static string Program_UnknownCheck => ResourceManager.GetString("Program_UnknownCheck", resourceCulture);
        internal static string Recipe_Origin => ResourceManager.GetString("Recipe_Origin", resourceCulture);
        internal static string Repair_Available => ResourceManager.GetString("Repair_Available", resourceCulture);
        internal static string Repair_ConfirmPurge => ResourceManager.GetString("Repair_ConfirmPurge", resourceCulture);
        internal static string Repair_ConfirmUndo => ResourceManager.GetString("Repair_ConfirmUndo", resourceCulture);
        internal static string Repair_CrossVolume => ResourceManager.GetString("Repair_CrossVolume", resourceCulture);
        internal static string Repair_Drift => ResourceManager.GetString("Repair_Drift", resourceCulture);
        internal static string Repair_Empty => ResourceManager.GetString("Repair_Empty", resourceCulture);
        internal static string Repair_File => ResourceManager.GetString("Repair_File", resourceCulture);
        internal static string Repair_History => ResourceManager.GetString("Repair_History", resourceCulture);
        internal static string Repair_NotApplied => ResourceManager.GetString("Repair_NotApplied", resourceCulture);
        internal static string Repair_NotReversible => ResourceManager.GetString("Repair_NotReversible", resourceCulture);
        internal static string Repair_Purge => ResourceManager.GetString("Repair_Purge", resourceCulture);
        internal static string Repair_Purged => ResourceManager.GetString("Repair_Purged", resourceCulture);
        internal static string Repair_Registry => ResourceManager.GetString("Repair_Registry", resourceCulture);
        internal static string Repair_Restored => ResourceManager.GetString("Repair_Restored", resourceCulture);
        internal static string Repair_Result => ResourceManager.GetString("Repair_Result", resourceCulture);
        internal static string Repair_Retention => ResourceManager.GetString("Repair_Retention", resourceCulture);
        internal static string Repair_Service => ResourceManager.GetString("Repair_Service", resourceCulture);
        internal static string Repair_State => ResourceManager.GetString("Repair_State", resourceCulture);
        internal static string Repair_State_Failed => ResourceManager.GetString("Repair_State_Failed", resourceCulture);
        internal static string Repair_State_Interrupted => ResourceManager.GetString("Repair_State_Interrupted", resourceCulture);
        internal static string Repair_State_Partial => ResourceManager.GetString("Repair_State_Partial", resourceCulture);
        internal static string Repair_State_Prepared => ResourceManager.GetString("Repair_State_Prepared", resourceCulture);
        internal static string Repair_State_Succeeded => ResourceManager.GetString("Repair_State_Succeeded", resourceCulture);
        internal static string Repair_StorageError => ResourceManager.GetString("Repair_StorageError", resourceCulture);
        internal static string Repair_StorageIgnored => ResourceManager.GetString("Repair_StorageIgnored", resourceCulture);
        internal static string Repair_StorageLocation => ResourceManager.GetString("Repair_StorageLocation", resourceCulture);
        internal static string Repair_StoreUnsafe => ResourceManager.GetString("Repair_StoreUnsafe", resourceCulture);
        internal static string Repair_Undo => ResourceManager.GetString("Repair_Undo", resourceCulture);
        internal static string Runner_Errors => ResourceManager.GetString("Runner_Errors", resourceCulture);
        internal static string Runner_InvalidAction => ResourceManager.GetString("Runner_InvalidAction", resourceCulture);
        internal static string Runner_NoFindings => ResourceManager.GetString("Runner_NoFindings", resourceCulture);
        internal static string Runner_NotStarted => ResourceManager.GetString("Runner_NotStarted", resourceCulture);
        internal static string SmbPolicy_Client => ResourceManager.GetString("SmbPolicy_Client", resourceCulture);
        internal static string SmbPolicy_DefaultNext => ResourceManager.GetString("SmbPolicy_DefaultNext", resourceCulture);
        internal static string SmbPolicy_OptionalNext => ResourceManager.GetString("SmbPolicy_OptionalNext", resourceCulture);
        internal static string SmbPolicy_RequiredNext => ResourceManager.GetString("SmbPolicy_RequiredNext", resourceCulture);
        internal static string SmbPolicy_Server => ResourceManager.GetString("SmbPolicy_Server", resourceCulture);
        internal static string SmbPolicy_UnavailableNext => ResourceManager.GetString("SmbPolicy_UnavailableNext", resourceCulture);
        internal static string State_Critical => ResourceManager.GetString("State_Critical", resourceCulture);
        internal static string State_Error => ResourceManager.GetString("State_Error", resourceCulture);
        internal static string State_Information => ResourceManager.GetString("State_Information", resourceCulture);
        internal static string State_NotApplicable => ResourceManager.GetString("State_NotApplicable", resourceCulture);
        internal static string State_NotChecked => ResourceManager.GetString("State_NotChecked", resourceCulture);
        internal static string State_Notice => ResourceManager.GetString("State_Notice", resourceCulture);
        internal static string State_Ok => ResourceManager.GetString("State_Ok", resourceCulture);
        internal static string State_Warning => ResourceManager.GetString("State_Warning", resourceCulture);
        internal static string Summary_ActionDone => ResourceManager.GetString("Summary_ActionDone", resourceCulture);
        internal static string Summary_ActionDoneRechecking => ResourceManager.GetString("Summary_ActionDoneRechecking", resourceCulture);
        internal static string Summary_ActionFailed => ResourceManager.GetString("Summary_ActionFailed", resourceCulture);
        internal static string Summary_ActionInconclusive => ResourceManager.GetString("Summary_ActionInconclusive", resourceCulture);
        internal static string Summary_ActionRunning => ResourceManager.GetString("Summary_ActionRunning", resourceCulture);
        internal static string Summary_Cancelled => ResourceManager.GetString("Summary_Cancelled", resourceCulture);
        internal static string Summary_CheckFailed => ResourceManager.GetString("Summary_CheckFailed", resourceCulture);
        internal static string Summary_CheckRunning => ResourceManager.GetString("Summary_CheckRunning", resourceCulture);
        internal static string Summary_Findings => ResourceManager.GetString("Summary_Findings", resourceCulture);
        internal static string Summary_NoMatches => ResourceManager.GetString("Summary_NoMatches", resourceCulture);
        internal static string Summary_NoProblems => ResourceManager.GetString("Summary_NoProblems", resourceCulture);
        internal static string Summary_Problems => ResourceManager.GetString("Summary_Problems", resourceCulture);
        internal static string Summary_Ready => ResourceManager.GetString("Summary_Ready", resourceCulture);
        internal static string Summary_ScriptsNotLoaded => ResourceManager.GetString("Summary_ScriptsNotLoaded", resourceCulture);
        internal static string Sysmon_AccessDenied => ResourceManager.GetString("Sysmon_AccessDenied", resourceCulture);
        internal static string Sysmon_Action => ResourceManager.GetString("Sysmon_Action", resourceCulture);
        internal static string Sysmon_Event => ResourceManager.GetString("Sysmon_Event", resourceCulture);
        internal static string Sysmon_Matches => ResourceManager.GetString("Sysmon_Matches", resourceCulture);
        internal static string Sysmon_Metadata => ResourceManager.GetString("Sysmon_Metadata", resourceCulture);
        internal static string Sysmon_NoMatch => ResourceManager.GetString("Sysmon_NoMatch", resourceCulture);
        internal static string Sysmon_Partial => ResourceManager.GetString("Sysmon_Partial", resourceCulture);
        internal static string Sysmon_PartialNoMatch => ResourceManager.GetString("Sysmon_PartialNoMatch", resourceCulture);
        internal static string Sysmon_ReadError => ResourceManager.GetString("Sysmon_ReadError", resourceCulture);
        internal static string Sysmon_StatusComplete => ResourceManager.GetString("Sysmon_StatusComplete", resourceCulture);
        internal static string Sysmon_StatusDenied => ResourceManager.GetString("Sysmon_StatusDenied", resourceCulture);
        internal static string Sysmon_StatusFailed => ResourceManager.GetString("Sysmon_StatusFailed", resourceCulture);
        internal static string Sysmon_StatusPartial => ResourceManager.GetString("Sysmon_StatusPartial", resourceCulture);
        internal static string Sysmon_StatusUnavailable => ResourceManager.GetString("Sysmon_StatusUnavailable", resourceCulture);
        internal static string Sysmon_Unavailable => ResourceManager.GetString("Sysmon_Unavailable", resourceCulture);
        internal static string TechnicalDetails_Available => ResourceManager.GetString("TechnicalDetails_Available", resourceCulture);
        internal static string TechnicalDetails_Close => ResourceManager.GetString("TechnicalDetails_Close", resourceCulture);
        internal static string TechnicalDetails_Copy => ResourceManager.GetString("TechnicalDetails_Copy", resourceCulture);
        internal static string TechnicalDetails_Heading => ResourceManager.GetString("TechnicalDetails_Heading", resourceCulture);
        internal static string TechnicalDetails_Hide => ResourceManager.GetString("TechnicalDetails_Hide", resourceCulture);
        internal static string TechnicalDetails_Show => ResourceManager.GetString("TechnicalDetails_Show", resourceCulture);
        internal static string Trust_LocalOnly => ResourceManager.GetString("Trust_LocalOnly", resourceCulture);
        internal static string Trust_Owner => ResourceManager.GetString("Trust_Owner", resourceCulture);
        internal static string Trust_Reparse => ResourceManager.GetString("Trust_Reparse", resourceCulture);
        internal static string Trust_TooLarge => ResourceManager.GetString("Trust_TooLarge", resourceCulture);
        internal static string Trust_Writer => ResourceManager.GetString("Trust_Writer", resourceCulture);
        internal static string Unknown => ResourceManager.GetString("Unknown", resourceCulture);
    }
}
