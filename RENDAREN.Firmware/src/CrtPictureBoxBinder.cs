using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RENDAREN.Firmware
{
    /// <summary>
    /// Lightweight UI binder that updates a PictureBox with CRT filters.
    /// Callers provide their own System.Drawing.Image.
    /// </summary>
    public class CrtPictureBoxBinder
    {
        private readonly PictureBox _targetPictureBox;
        private Image? _originalImage;

        /// <summary>
        /// Options driving the CRT filter.
        /// </summary>
        public CrtFilterOptions Options { get; set; }

        /// <summary>
        /// Initializes a new instance of the CrtPictureBoxBinder class.
        /// </summary>
        /// <param name="pictureBox">The target PictureBox control to bind.</param>
        /// <param name="options">Initial emulation options. When null, default CRT options are used.</param>
        /// <exception cref="ArgumentNullException">Thrown when pictureBox is null.</exception>
        public CrtPictureBoxBinder(PictureBox pictureBox, CrtFilterOptions? options = null)
        {
            _targetPictureBox = pictureBox ?? throw new ArgumentNullException(nameof(pictureBox));
            Options = options ?? new CrtFilterOptions();
            _originalImage = _targetPictureBox.Image;
        }

        /// <summary>
        /// Sets the source bitmap image and immediately updates the target control.
        /// </summary>
        /// <param name="newImage">The reference image to process.</param>
        public void SetSourceImage(Image newImage)
        {
            _originalImage = newImage;
            Redraw();
        }

        /// <summary>
        /// Re-applies CRT filtering to the target bitmap and refreshes the control.
        /// </summary>
        public void Redraw()
        {
            if (_originalImage == null) return;

            var processed = CrtFilter.Apply(_originalImage, Options);
            var oldImage = _targetPictureBox.Image;
            if (oldImage != null && !ReferenceEquals(oldImage, _originalImage))
            {
                oldImage.Dispose();
            }

            _targetPictureBox.Image = processed;
            _targetPictureBox.Refresh();
        }
    }

    /// <summary>
    /// Command-line entry points for RENDAREN.Firmware. Firmware state is hardware-owned, so this
    /// API exposes a read-only survey instead of flashing or setting a variable.
    /// </summary>
    internal static class FirmwareCli
    {
        public static int Run(string[] args)
        {
            return new RENDAREN.Cli.CliApplication
            {
                Tool = "RENDAREN.Firmware",
                ModuleId = "rendaren.firmware",
                LicenseCheck = () => { var d = RENDAREN.Licensing.LicenseRuntime.CheckCurrentComponent(); return d.Allowed ? null : RENDAREN.Licensing.LicenseRuntime.BlockedMessage("RENDAREN.Firmware"); },
                Commands = new[]
                {
                    new RENDAREN.Cli.CliCommand("survey", Strings.Cli_Survey, Survey) { Timeout = TimeSpan.FromMinutes(1) }
                }
            }.Run(args);
        }

        private static async System.Threading.Tasks.Task<RENDAREN.Cli.CliOutcome> Survey(RENDAREN.Cli.CliContext context, System.Threading.CancellationToken stop)
        {
            var survey = await RENDAREN.Firmware.Core.Sources.WindowsFirmwareSurvey.CaptureAsync(stop);
            return new RENDAREN.Cli.CliOutcome
            {
                Data = new
                {
                    survey.System,
                    survey.UefiRuntimeAvailable,
                    survey.AcpiTables,
                    survey.RawSmbiosBytes,
                    survey.LegacyFirmwareTableCount,
                    survey.HasTpm2AcpiTable,
                    UefiVariables = survey.UefiVariables.Select(v => new { v.Name, v.VendorGuid, v.Available, Hex = v.Data == null ? null : Convert.ToHexString(v.Data), v.NativeError })
                },
                Sources = new[]
                {
                    new RENDAREN.Cli.CliSource("smbios", survey.RawSmbiosBytes > 0 ? RENDAREN.Cli.CliEvidence.Native : RENDAREN.Cli.CliEvidence.Unavailable),
                    new RENDAREN.Cli.CliSource("acpi", survey.AcpiTables.Count > 0 ? RENDAREN.Cli.CliEvidence.Native : RENDAREN.Cli.CliEvidence.Unavailable),
                    new RENDAREN.Cli.CliSource("uefi-variables", survey.UefiRuntimeAvailable ? RENDAREN.Cli.CliEvidence.Native
                        : string.Equals(survey.System.FirmwareType, "UEFI", StringComparison.OrdinalIgnoreCase) ? RENDAREN.Cli.CliEvidence.AccessDenied
                        : survey.System.FirmwareType == "BIOS" ? RENDAREN.Cli.CliEvidence.NotApplicable : RENDAREN.Cli.CliEvidence.Unavailable)
                },
                Text = output =>
                {
                    output.WriteLine($"UEFI: {survey.UefiRuntimeAvailable}, TPM 2.0 ACPI: {survey.HasTpm2AcpiTable}, ACPI: {survey.AcpiTables.Count}, SMBIOS: {survey.RawSmbiosBytes}");
                    foreach (var variable in survey.UefiVariables)
                        output.WriteLine("  " + variable.Name + ": " + (variable.Data == null ? "-" : Convert.ToHexString(variable.Data)));
                }
            };
        }
    }

    /// <summary>
    /// Product-level mutation policy shared by every firmware-editing surface. Mutation is
    /// allowed only when it is requested and the distribution is not read-only.
    /// </summary>
    public static class FirmwareProductPolicy
    {
        public static bool IsReadOnlyDistribution => false;

        internal static bool AllowMutation(bool requested) => requested && !IsReadOnlyDistribution;
    }

    public static class FirmwareTexts
    {
        // Ein Tool hat einen Namen und eine Beschreibung – keine zweite, parallele Quelle.
        public static string ToolName => Strings.Tool_Setup_Name;
        public static string ToolDescription => Strings.Tool_Setup_Description;
    }
}
