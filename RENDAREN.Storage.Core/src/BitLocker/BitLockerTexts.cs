/*
 * Turns BitLocker states, enum values, protector types and dialog prompts into the text the
 * BitLocker tab displays. Most properties call Texts on each read, so every access does a fresh
 * lookup by key in the BitLockerStrings resource of this assembly. A few values are fixed literals
 * instead, such as the tab name, the volume column, algorithm names, TPM and OK. Each enum mapping
 * falls back to the Unknown text for any value it does not list. The Confirm, Export and other
 * methods that take arguments pass volume names, protector names, method names and codes into
 * resource format templates.
 */
namespace RENDAREN.Storage.BitLocker;

/// <summary>
/// Every string the BitLocker tab shows, taken from the .resx resource so the texts can be
/// translated without recompiling.
/// </summary>
internal static class BitLockerTexts
{
    /// <summary>
    /// Created once when the class is first used and shared by every property and method below, so
    /// all texts come from the same resource base name and assembly.
    /// </summary>
    private static readonly StorageTextResources Texts =
        new("RENDAREN.Storage.BitLocker.BitLockerStrings", typeof(BitLockerTexts).Assembly);

    /// <summary>
    /// A literal that is never looked up, so it reads the same in every language.
    /// </summary>
    public static string Tab => "BitLocker";
    public static string NeedsAdministrator => Texts.Get("NeedsAdministrator");
    public static string NoVolumes => Texts.Get("NoVolumes");
    public static string NotEncryptable => Texts.Get("NotEncryptable");
    public static string Unavailable => Texts.Get("Unavailable");

    public static string ColumnVolume => "Volume";
    public static string ColumnEncryption => Texts.Get("ColumnEncryption");
    public static string ColumnProtection => Texts.Get("ColumnProtection");
    public static string ColumnMethod => Texts.Get("ColumnMethod");

    public static string FactVolumeType => Texts.Get("FactVolumeType");
    public static string FactEncryption => Texts.Get("FactEncryption");
    public static string FactPercentage => Texts.Get("FactPercentage");
    public static string FactProtection => Texts.Get("FactProtection");
    public static string FactMethod => Texts.Get("FactMethod");
    public static string FactLock => Texts.Get("FactLock");
    public static string FactAutoUnlock => Texts.Get("FactAutoUnlock");
    public static string FactProtectors => Texts.Get("FactProtectors");
    public static string FactTpm => Texts.Get("FactTpm");
    public static string FactRecovery => Texts.Get("FactRecovery");
    public static string FactShellState => Texts.Get("FactShellState");

    public static string Enable => Texts.Get("Enable");
    public static string Suspend => Texts.Get("Suspend");
    public static string Resume => Texts.Get("Resume");
    public static string Decrypt => Texts.Get("Decrypt");
    public static string Recovery => Texts.Get("Recovery");
    public static string AddTpm => Texts.Get("AddTpm");
    public static string RemoveProtector => Texts.Get("RemoveProtector");
    public static string Refresh => Texts.Get("Refresh");

    public static string Yes => Texts.Get("Yes");
    public static string No => Texts.Get("No");
    public static string Unknown => Texts.Get("Unknown");

    /// <summary>
    /// Any value outside the six listed cases, including an undefined number cast to the enum,
    /// shows the Unknown text.
    /// </summary>
    public static string Conversion(BitLockerConversion value) => value switch
    {
        BitLockerConversion.FullyDecrypted => Texts.Get("Conversion"),
        BitLockerConversion.FullyEncrypted => Texts.Get("Conversion_2"),
        BitLockerConversion.EncryptionInProgress => Texts.Get("Conversion_3"),
        BitLockerConversion.DecryptionInProgress => Texts.Get("Conversion_4"),
        BitLockerConversion.EncryptionPaused => Texts.Get("Conversion_5"),
        BitLockerConversion.DecryptionPaused => Texts.Get("Conversion_6"),
        _ => Unknown
    };

    /// <summary>
    /// The checks run in a fixed order. Locked wins over everything else, so a locked volume that
    /// is also suspended still shows the locked text. For an unlocked volume, suspended wins over
    /// Protection, so a suspended volume shows Protection_2 whether Protection is On or Off.
    /// </summary>
    public static string Protection(BitLockerVolume volume) => volume.Lock == BitLockerLock.Locked
        ? Texts.Get("Protection")
        : volume.IsSuspended
            ? Texts.Get("Protection_2") // SuspendedState
            : volume.Protection switch
            {
                BitLockerProtection.Off => Texts.Get("Protection_4"),
                BitLockerProtection.On => Texts.Get("Protection_3"),
                _ => Unknown
            };

    /// <summary>
    /// Maps the numeric encryption method. Only 0 and 5 come from the resource, and 1 to 4, 6 and 7
    /// are fixed algorithm names. Any other number keeps its value visible; for example, 9 gives
    /// the Unknown text followed by " (9)".
    /// </summary>
    public static string Method(int method) => method switch
    {
        0 => Texts.Get("Method"),
        1 => "AES-CBC 128 (Diffuser)",
        2 => "AES-CBC 256 (Diffuser)",
        3 => "AES-CBC 128",
        4 => "AES-CBC 256",
        5 => Texts.Get("Method_2"),
        6 => "XTS-AES 128",
        7 => "XTS-AES 256",
        _ => $"{Unknown} ({method})"
    };

    public static string VolumeType(BitLockerVolumeType type) => type switch
    {
        BitLockerVolumeType.OperatingSystem => Texts.Get("VolumeType"),
        BitLockerVolumeType.FixedData => Texts.Get("VolumeType_2"),
        BitLockerVolumeType.Removable => Texts.Get("VolumeType_3"),
        _ => Unknown
    };

    public static string Lock(BitLockerLock value) => value switch
    {
        BitLockerLock.Unlocked => Texts.Get("Lock"),
        BitLockerLock.Locked => Texts.Get("Lock_2"),
        _ => Unknown
    };

    /// <summary>
    /// TPM and TPM + PIN are literals. Every other listed protector type is looked up, and unlisted
    /// types show Unknown.
    /// </summary>
    public static string Protector(KeyProtectorType type) => type switch
    {
        KeyProtectorType.Tpm => "TPM",
        KeyProtectorType.ExternalKey => Texts.Get("Protector"),
        KeyProtectorType.RecoveryPassword => Texts.Get("Protector_2"),
        KeyProtectorType.TpmPin => "TPM + PIN",
        KeyProtectorType.TpmStartupKey => Texts.Get("Protector_3"),
        KeyProtectorType.TpmPinStartupKey => Texts.Get("Protector_4"),
        KeyProtectorType.PublicKey => Texts.Get("Protector_5"),
        KeyProtectorType.Passphrase => Texts.Get("Protector_6"),
        KeyProtectorType.TpmCertificate => Texts.Get("Protector_7"),
        KeyProtectorType.Sid => Texts.Get("Protector_8"),
        _ => Unknown
    };

    /// <summary>
    /// Unknown states keep the raw Shell number when there is one. For example, raw 5 makes FromRaw
    /// return Unknown with RawValue 5, which shows as Unknown followed by " (5)". When the Shell
    /// read failed, RawValue is null and the plain Unknown text is shown.
    /// </summary>
    public static string Shell(ShellBitLockerStatus status) => status.State switch
    {
        ShellBitLockerState.On => Texts.Get("Shell"),
        ShellBitLockerState.Off => Texts.Get("Shell_2"),
        ShellBitLockerState.Encrypting => Texts.Get("Shell_3"),
        ShellBitLockerState.Decrypting => Texts.Get("Shell_4"),
        ShellBitLockerState.Locked => Texts.Get("Shell_5"),
        _ => status.RawValue is { } raw ? $"{Unknown} ({raw})" : Unknown
    };

    public static string AlreadyEncrypted => Texts.Get("AlreadyEncrypted");
    public static string VolumeGone => Texts.Get("VolumeGone");
    public static string DataVolumeNeedsUnlock => Texts.Get("DataVolumeNeedsUnlock");
    /// <summary>
    /// The method name and error code are passed as format arguments, so how the code is printed is
    /// set by the CallFailed template.
    /// </summary>
    public static string CallFailed(string method, uint code) =>
        Texts.Format("CallFailed", method, code);

    /// <summary>
    /// Joins three parts. The first is formatted with the volume, the second is picked by the
    /// system flag, and the last is a fixed tail. Only the first part goes through Format, so
    /// placeholders in the other parts are not filled.
    /// </summary>
    public static string ConfirmEnable(string volume, bool system) =>
        Texts.Format("ConfirmEnable", volume)
        + (system ? Texts.Get("ConfirmEnable_2")
                  : Texts.Get("ConfirmEnable_3"))
        + Texts.Get("ConfirmEnable_4");

    public static string ConfirmSuspend(string volume) =>
        Texts.Format("ConfirmSuspend", volume);

    public static string ConfirmDecrypt(string volume) =>
        Texts.Format("ConfirmDecrypt", volume);

    public static string ConfirmRemoveProtector(string protector, string volume) =>
        Texts.Format("ConfirmRemoveProtector", protector, volume);

    public static string PassphrasePrompt(string volume) =>
        Texts.Format("PassphrasePrompt", volume);

    public static string PassphraseRepeat => Texts.Get("PassphraseRepeat");
    public static string PassphraseMismatch => Texts.Get("PassphraseMismatch");
    /// <summary>
    /// A literal, like Tab and ColumnVolume, so it is not translated.
    /// </summary>
    public static string Ok => "OK";
    public static string Cancel => Texts.Get("Cancel");
    public static string ChangeFailed => Texts.Get("ChangeFailed");

    public static string RecoveryTitle(string volume)
    {
        return Texts.Format("RecoveryTitle", volume);
    }

    public static string RecoveryHint => Texts.Get("RecoveryHint");
    public static string NoRecoveryPassword => Texts.Get("NoRecoveryPassword");
    public static string ProtectorId => Texts.Get("ProtectorId");
    public static string Reveal => Texts.Get("Reveal");
    public static string Hide => Texts.Get("Hide");
    public static string Copy => Texts.Get("Copy");
    public static string ExportFile => Texts.Get("ExportFile");
    public static string AddRecovery => Texts.Get("AddRecovery");
    public static string Rotate => Texts.Get("Rotate");
    public static string Close => Texts.Get("Close");
    public static string ConfirmReveal => Texts.Get("ConfirmReveal");
    public static string ConfirmCopy => Texts.Get("ConfirmCopy");
    public static string ConfirmExport => Texts.Get("ConfirmExport");
    public static string ConfirmRotate => Texts.Get("ConfirmRotate");
    public static string ExportFilter => Texts.Get("ExportFilter");

    /// <summary>
    /// TrimEnd removes only trailing colons before formatting. "C:" becomes "C", but "C:\" stays
    /// unchanged because its last character is a backslash.
    /// </summary>
    public static string ExportName(string volume) =>
        Texts.Format("ExportName", volume.TrimEnd(':'));

    /// <summary>
    /// Arguments 0, 2 and 4 are line breaks and 1 and 3 are the volume and protector id, so the
    /// ExportContent template decides the layout by those indices. On Windows, Environment.NewLine
    /// is "\r\n".
    /// </summary>
    public static string ExportContent(string volume, string id) =>
        Texts.Format("ExportContent",
            Environment.NewLine, volume, Environment.NewLine, id, Environment.NewLine);

    public static string Exported => Texts.Get("Exported");
    public static string Copied => Texts.Get("Copied");
}
