/*
 * Cross-checks decoded BIOS setup values against Windows CIM signals held in a separate JSON
 * snapshot. Load reads and validates the snapshot. Evaluate first requires the snapshot, photo
 * manifest and value report to describe one machine and BIOS. It then walks every value row, and
 * only for two fixed CPU Configuration questions, 193 and 197, looks up a single Win32_Processor
 * signal to compare with the decoded candidate. Save writes the resulting report as indented JSON.
 */
using System.Text.Json;

namespace RENDAREN.Firmware;

/// <summary>
/// ValueEvidenceStatus and IfrCandidateValue copy the source row's Status and DecodedValue, while
/// Status holds the corroboration outcome set by Evaluate.
/// </summary>
internal sealed record SetupIndependentCorroborationRow(
    string Menu, string Prompt, ushort? QuestionId, string ValueEvidenceStatus, string? IfrCandidateValue,
    string Status, string? IndependentValue, string? IndependentProvider, string Explanation);

/// <summary>
/// Expected is the row count, and Unavailable counts every row that neither agrees nor disagrees,
/// so the three counts always sum to Expected.
/// </summary>
internal sealed record SetupIndependentCorroborationReport(
    bool MachineIdentityMatches, string MachineIdentityDetail, int Expected, int CandidateAgreements,
    int CandidateDisagreements, int Unavailable, SetupIndependentCorroborationRow[] Entries);

/// <summary>Compares only explicitly verified IFR candidates with a fixed OS/OEM getter map.</summary>
internal static class SetupIndependentCorroboration
{
    private const string ProcessorProvider = "WindowsCIM";
    private const string ProcessorNamespace = "root/cimv2";
    private const string ProcessorClass = "Win32_Processor";
    private const string VirtualizationProperty = "VirtualizationFirmwareEnabled";
    private const string LogicalProcessorProperty = "LogicalProcessorsExceedCores";

    public static SetupIndependentSnapshot Load(string path)
    {
        // The path is made absolute before reading, and JSON property names match
        // case-insensitively.
        var snapshot = JsonSerializer.Deserialize<SetupIndependentSnapshot>(File.ReadAllText(Path.GetFullPath(path)), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Rejects a null document, blank identity fields or a missing Signals array, but an empty
        // Signals array passes and simply leaves later lookups unavailable.
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Manufacturer) || string.IsNullOrWhiteSpace(snapshot.Model) || string.IsNullOrWhiteSpace(snapshot.BiosVersion) || snapshot.Signals == null)
            throw new InvalidDataException("Independent evidence needs machine identity and signals.");
        return snapshot;
    }

    public static SetupIndependentCorroborationReport Evaluate(SetupPhotoManifest manifest, SetupValueEvidenceReport values, SetupIndependentSnapshot independent)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(independent);
        // One identity result gates every row: on mismatch, no signal is consulted and each row
        // gets IdentityMismatch.
        bool sameMachine = MachineIdentityMatches(manifest, values, independent);
        string identityDetail = sameMachine ? "Machine manufacturer, model and BIOS match the photographed reference manifest." : "Machine identity / BIOS does not match the photographed reference; corroboration blocked.";
        var rows = new List<SetupIndependentCorroborationRow>();
        foreach (SetupValueEvidenceRow row in values.Entries)
        {
            string status = "NoIndependentGetter";
            // These defaults stand for every row outside the two mapped CPU questions.
            string? value = null, provider = null, detail = "No explicitly verified, independent OS/OEM getter is mapped to this IFR question.";
            if (!sameMachine)
            {
                status = "IdentityMismatch"; detail = identityDetail;
            }
            else if ((row.Menu == "CPU Configuration" && row.Prompt == "Intel (VMX) Virtualization Technology" && row.QuestionId == 193)
                     || (row.Menu == "CPU Configuration" && row.Prompt == "Hyper-Threading" && row.QuestionId == 197))
            {
                // Provider, class and property match ordinally and the namespace ignores case;
                // question 193 selects VirtualizationFirmwareEnabled and 197 selects
                // LogicalProcessorsExceedCores. Duplicate matches give a length other than one and
                // so count as unavailable.
                SetupIndependentSignal[] signals = independent.Signals.Where(x => x.Provider == ProcessorProvider && x.Namespace.Equals(ProcessorNamespace, StringComparison.OrdinalIgnoreCase) && x.ClassName == ProcessorClass && x.Property == (row.QuestionId == 193 ? VirtualizationProperty : LogicalProcessorProperty)).ToArray();
                bool? hypervisor = null;
                SetupIndependentSignal[] hypervisorSignals = independent.Signals.Where(x => x.Provider == ProcessorProvider && x.Namespace.Equals(ProcessorNamespace, StringComparison.OrdinalIgnoreCase) && x.ClassName == "Win32_ComputerSystem" && x.Property == "HypervisorPresent").ToArray();
                // Hypervisor stays null unless exactly one Available HypervisorPresent signal
                // parses as a bool, such as "True"; null or false lets question 193 continue.
                if (hypervisorSignals.Length == 1 && hypervisorSignals[0].Status == "Available" && bool.TryParse(hypervisorSignals[0].Value, out bool parsedHypervisor)) hypervisor = parsedHypervisor;
                if (row.QuestionId == 193 && hypervisor == true)
                {
                    status = "IndependentSignalUnavailable"; detail = "Windows reports an active hypervisor; guest-visible VMX capability cannot corroborate or contradict the physical BIOS setting.";
                }
                else if (signals.Length != 1 || signals[0].Status != "Available" || !bool.TryParse(signals[0].Value, out bool active))
                {
                    // Reached when the processor signal is missing, duplicated, not Available, or
                    // not parseable as a bool.
                    status = "IndependentSignalUnavailable"; detail = "Windows processor capability signal is absent, ambiguous or unsupported.";
                }
                else if (row.QuestionId == 197 && !active)
                {
                    // A false topology signal is not taken as Disabled, so Hyper-Threading can
                    // only ever be corroborated as Enabled.
                    status = "IndependentSignalUnavailable"; detail = "Logical processor topology cannot establish that BIOS SMT is disabled.";
                }
                else
                {
                    provider = "Win32_Processor." + (row.QuestionId == 193 ? VirtualizationProperty : LogicalProcessorProperty);
                    value = active ? "Enabled" : "Disabled";
                    // The Windows value and provider are still reported here, but comparison needs
                    // a source status of OfflineBindingUnverified or LiveValue and a decoded value
                    // of exactly "Enabled" or "Disabled".
                    if (row.Status is not ("OfflineBindingUnverified" or "LiveValue") || row.DecodedValue is not ("Enabled" or "Disabled"))
                    {
                        status = "CandidateValueUnavailable"; detail = "No comparable decoded IFR candidate from a live runtime read.";
                    }
                    else
                    {
                        // For example, a decoded "Enabled" with a signal of "True" maps to
                        // "Enabled" and agrees.
                        bool agrees = string.Equals(row.DecodedValue, value, StringComparison.OrdinalIgnoreCase);
                        status = agrees ? "IndependentSignalAgrees" : "IndependentSignalDisagrees";
                        detail = agrees ? "Independent Windows CPU capability is consistent with the candidate EFI variable. This does NOT prove the IFR offset is the installed BIOS setting." : "Independent Windows CPU capability disagrees with the candidate EFI variable. Investigate without changing firmware; neither source automatically overrides the other.";
                    }
                }
            }
            rows.Add(new SetupIndependentCorroborationRow(row.Menu, row.Prompt, row.QuestionId, row.Status, row.DecodedValue, status, value, provider, detail));
        }
        SetupIndependentCorroborationRow[] entries = rows.ToArray();
        return new SetupIndependentCorroborationReport(sameMachine, identityDetail, entries.Length, entries.Count(x => x.Status == "IndependentSignalAgrees"), entries.Count(x => x.Status == "IndependentSignalDisagrees"), entries.Count(x => x.Status is not ("IndependentSignalAgrees" or "IndependentSignalDisagrees")), entries);
    }

    private static bool MachineIdentityMatches(SetupPhotoManifest manifest, SetupValueEvidenceReport values, SetupIndependentSnapshot independent)
    {
        // Make and model come from the snapshot and are checked against the manifest's Device
        // string after normalization.
        string manifestMake = NormalizeIdentity(independent.Manufacturer), manifestModel = NormalizeIdentity(independent.Model), observed = NormalizeIdentity(manifest.Device);
        // Device must be exactly make followed by model, with nothing after: make "AB C" and model
        // "x-1" require Device to normalize to "ABCX1". Empty normalized make or model fails.
        if (manifestMake.Length == 0 || manifestModel.Length == 0 || !observed.StartsWith(manifestMake, StringComparison.Ordinal) || !observed.AsSpan(manifestMake.Length).SequenceEqual(manifestModel)) return false;
        // The snapshot BIOS is compared trimmed and case-insensitively, while the value report
        // must match the manifest's device and BIOS exactly.
        return string.Equals(manifest.BiosVersion.Trim(), independent.BiosVersion?.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(values.Device, manifest.Device, StringComparison.Ordinal) && string.Equals(values.BiosVersion, manifest.BiosVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased, and treats null as empty; "Ab-c 1" becomes
    /// "ABC1".
    /// </summary>
    private static string NormalizeIdentity(string value) => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static void Save(SetupIndependentCorroborationReport report, string path)
    {
        string full = Path.GetFullPath(path);
        // Creates the parent directory first and overwrites any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllText(full, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }
}
