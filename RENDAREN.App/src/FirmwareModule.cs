/*
 * Registers a firmware setup tool with the host and provides its view, which wraps a
 * RetroSetupView and answers its firmware-file request. When the user picks a file, it is hashed,
 * exported into a per-file cache folder by ManufacturerFirmwareHiiExporter on a worker thread, and
 * then checked for version. The nested FirmwareVersionCheck reads the installed BIOS version from
 * the Windows registry and guesses the selected firmware's version from its file name and from
 * payload names in the exporter's work folder. HandleFirmwareVersionCheck turns the comparison
 * into dialogs whose answer decides whether the exported setup is loaded into the view.
 */
using RENDAREN.Contracts;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System.Text.RegularExpressions;

namespace RENDAREN.App;

internal sealed partial class FirmwareModule : IRendarenModule
{
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    /// <summary>
    /// Builds the descriptor and a single tool entry once, including the rendered PNG icon, so
    /// later CreateView calls only need to construct views.
    /// </summary>
    public FirmwareModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.firmware", RENDAREN.Firmware.FirmwareTexts.ToolName,
            new Version(0, 1));
        Tools = new[] { new ModuleTool("firmware-setup",
            RENDAREN.Firmware.FirmwareTexts.ToolName, "system",
            RENDAREN.Firmware.FirmwareTexts.ToolDescription, "▤", IconPng()) };
    }

    /// <summary>
    /// Renders the view's icon at 128 pixels and encodes it as PNG bytes; both the bitmap and the
    /// stream are disposed before the byte array is returned.
    /// </summary>
    private static byte[] IconPng()
    {
        using var icon = RENDAREN.Firmware.RetroSetupView.CreateIcon(128);
        using var stream = new MemoryStream();
        icon.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    public void Initialize(ModuleContext context) { }
    /// <summary>
    /// The toolId is not inspected: every call yields a fresh View with its own RetroSetupView.
    /// </summary>
    public IRendarenView CreateView(string toolId) => new View();
    public void Dispose() { }

    private sealed partial class View : IRendarenView
    {
        private readonly RENDAREN.Firmware.RetroSetupView view;

        /// <summary>
        /// Subscribes to the inner view's file request so that the inner view only signals the
        /// request and this wrapper handles file choice, extraction and version checks.
        /// </summary>
        public View()
        {
            view = new RENDAREN.Firmware.RetroSetupView(null, false, false, true);
            view.FirmwareFileRequested += OpenFirmwareFile;
        }
        public Control Content => view;
        public bool CanClose() => true;

        /// <summary>
        /// Handles the request from start to finish: dialog, hash, export, version check, load. As
        /// an async void event handler it returns to the UI at the first await, and failures of the
        /// listed I/O and argument kinds are reported in a message box instead of escaping.
        /// </summary>
        private async void OpenFirmwareFile(object? sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Firmware-Datei öffnen",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false,
                RestoreDirectory = true,
                Filter = "Firmware-Dateien|*.exe;*.zip;*.rcv;*.bin;*.rom;*.fd;*.cap;*.img;*.dat;*.win;*.bio;*.efi;*.f??;*.???|Alle Dateien|*.*"
            };
            // A cancelled dialog ends the handler before the wait cursor is set or any folder is
            // created.
            if (dialog.ShowDialog(view.FindForm()) != DialogResult.OK) return;
            var source = Path.GetFullPath(dialog.FileName);
            var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENDAREN", "Firmware", "offline");
            try
            {
                // The first 16 hex characters of the SHA-256 digest (64 bits) identify the file by
                // content. Re-opening the same file therefore maps to the same cache folder, while
                // a changed file with the same name gets a new one.
                string fingerprint;
                using (var stream = File.OpenRead(source))
                    fingerprint = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream)).Substring(0, 16);
                // Characters that are not valid in file names are replaced by '_', so a name such
                // as "a:b" becomes "a_b" and cannot break the folder path.
                var safeName = string.Concat(Path.GetFileNameWithoutExtension(source).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                var outputDir = Path.Combine(cacheRoot, safeName + "-" + fingerprint);
                var output = Path.Combine(outputDir, "hii-export.bin");
                var work = Path.Combine(outputDir, "work");
                Directory.CreateDirectory(outputDir);
                view.Cursor = Cursors.WaitCursor;
                // The exporter runs on the thread pool so the dialog-owning UI thread stays
                // responsive. After the await, execution resumes on the UI context, which the
                // later message boxes and view calls rely on.
                var exit = await Task.Run(() => RENDAREN.Firmware.Cli.ManufacturerFirmwareHiiExporter.Run(source, output, work));
                // Success requires both a zero exit code and the export file on disk. Either
                // failing shows a warning with the exit code, and nothing is loaded.
                if (exit != 0 || !File.Exists(output))
                {
                    RendarenMessageBox.Show(view, $"Aus der gewählten Datei konnte kein gültiges UEFI-Setup extrahiert werden.\n\nDatei: {source}\nExit-Code: {exit}",
                        "RENDAREN Firmware", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // This must follow the export, because DetectSelected scans the exporter's work
                // folder for payload file names.
                var versionCheck = FirmwareVersionCheck.Evaluate(source, work);
                // A false result from the dialogs means the user declined or launched the updater,
                // so the view keeps its current content.
                if (!HandleFirmwareVersionCheck(versionCheck, source)) return;
                view.LoadSource(output);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException
                                     or InvalidDataException or NotSupportedException or ArgumentException)
            {
                RendarenMessageBox.Show(view, x.Message, "RENDAREN Firmware", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { view.Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Returns true to continue loading the exported setup and false to stop. Unknown installed
        /// or selected versions only warn and continue, and equal versions continue silently.
        /// </summary>
        private bool HandleFirmwareVersionCheck(FirmwareVersionCheck check, string source)
        {
            if (check.Installed is null)
            {
                RendarenMessageBox.Show(view,
                    "Die installierte BIOS-Version konnte nicht ermittelt werden. RENDAREN kann daher nicht verifizieren, ob die gewählte Firmware zum aktuell installierten BIOS-Stand passt.",
                    "RENDAREN Firmware – Version nicht verifizierbar", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return true;
            }
            if (check.Selected is null)
            {
                RendarenMessageBox.Show(view,
                    "Installiertes BIOS: " + check.Installed.Display + "\n\n" +
                    "Die Version der gewählten Firmware konnte nicht zuverlässig ermittelt werden. " +
                    "RENDAREN lädt das Setup nur als nicht verifizierten Offline-Snapshot.",
                    "RENDAREN Firmware – Version nicht verifizierbar", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return true;
            }

            var comparison = FirmwareVersionCheck.Compare(check.Selected, check.Installed);
            if (comparison == 0) return true;

            // The selected firmware is newer. Only a file with an .exe extension (any case) is
            // offered for launching; any other file just shows an information box and is loaded.
            if (comparison > 0)
            {
                var executable = string.Equals(Path.GetExtension(source), ".exe", StringComparison.OrdinalIgnoreCase);
                var message = "Installiertes BIOS: " + check.Installed.Display + "\n" +
                              "Gewählte Firmware: " + check.Selected.Display + "\n\n" +
                              "Die gewählte Firmware ist neuer als das installierte BIOS.";
                if (!executable)
                {
                    RendarenMessageBox.Show(view,
                        message + "\n\nDie Originaldatei ist kein direkt ausführbarer Updater. RENDAREN zeigt den neueren Offline-Stand an, kann das Update aus dieser Datei aber nicht direkt starten.",
                        "RENDAREN Firmware – BIOS-Update verfügbar", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return true;
                }
                // The default button is No, which loads the newer snapshot without running
                // anything. Cancel aborts the load.
                var result = RendarenMessageBox.Show(view,
                    message + "\n\nSoll der originale BIOS-Updater jetzt gestartet werden?\n\n" +
                    "Nein = neueren Offline-Setup-Stand nur ansehen.",
                    "RENDAREN Firmware – BIOS-Update verfügbar", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Cancel) return false;
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // Shell execution starts the updater with its own folder as the working
                        // directory, falling back to the current directory when the path has no
                        // directory part.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(source) {
                            UseShellExecute = true,
                            WorkingDirectory = Path.GetDirectoryName(source) ?? Environment.CurrentDirectory
                        });
                    }
                    catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        RendarenMessageBox.Show(view, "Der BIOS-Updater konnte nicht gestartet werden.\n\n" + x.Message,
                            "RENDAREN Firmware", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // After Yes, loading is skipped whether the launch succeeded or failed.
                    return false;
                }
                return true;
            }

            // The selected firmware is older: loading proceeds only on an explicit Yes, since the
            // default button is No.
            var older = "Installiertes BIOS: " + check.Installed.Display + "\n" +
                        "Gewählte Firmware: " + check.Selected.Display + "\n\n" +
                        "Die gewählte Firmware ist älter als das installierte BIOS. " +
                        "Die darin enthaltene Setup-Struktur kann vom aktuellen System abweichen.\n\n" +
                        "Trotzdem als Offline-Snapshot öffnen?";
            return RendarenMessageBox.Show(view, older, "RENDAREN Firmware – ältere Firmware",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                == DialogResult.Yes;
        }

        public void ApplyTheme(ThemePalette palette) => view.ApplyPalette(palette);
        public void Dispose() => view.Dispose();

        /// <summary>
        /// Display is the text shown to the user, Parts holds the numeric components that Compare
        /// uses, and Evidence records where the version was found.
        /// </summary>
        private sealed record DetectedFirmwareVersion(
            string Display, int[] Parts, string Evidence);

        /// <summary>
        /// Either side is null when no version could be established; HandleFirmwareVersionCheck
        /// checks Installed first, then Selected.
        /// </summary>
        private sealed record FirmwareVersionCheck(
            DetectedFirmwareVersion? Installed, DetectedFirmwareVersion? Selected)
        {
            /// <summary>
            /// Matches two or three groups of 1–3 digits joined by '.', '_' or '-' that are not
            /// part of a longer digit run, e.g. "1.23.4" or "F_12". A fourth group is left out of
            /// the match.
            /// </summary>
            private static readonly Regex DottedVersion = new(
                @"(?<!\d)(\d{1,3})[._-](\d{1,3})(?:[._-](\d{1,3}))?(?!\d)",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);
            /// <summary>
            /// Matches a run of exactly four digits, later split as two plus two, e.g. "1205"
            /// becomes 12.05.
            /// </summary>
            private static readonly Regex CompactVersion = new(
                @"(?<!\d)(\d{4})(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            public static FirmwareVersionCheck Evaluate(string source, string work)
            {
                var installed = DetectInstalled();
                var selected = DetectSelected(source, work);
                return new FirmwareVersionCheck(installed, selected);
            }

            /// <summary>
            /// Compares component by component, treating missing components as zero. [1,2] equals
            /// [1,2,0], and [1,10] against [1,9,5] returns positive at the second component because
            /// 10 &gt; 9.
            /// </summary>
            public static int Compare(DetectedFirmwareVersion left, DetectedFirmwareVersion right)
            {
                var count = Math.Max(left.Parts.Length, right.Parts.Length);
                for (var i = 0; i < count; i++)
                {
                    var a = i < left.Parts.Length ? left.Parts[i] : 0;
                    var b = i < right.Parts.Length ? right.Parts[i] : 0;
                    var result = a.CompareTo(b);
                    if (result != 0) return result;
                }
                return 0;
            }

            private static DetectedFirmwareVersion? DetectInstalled()
            {
                // The key or value may be absent, which yields an empty list and a null result.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\BIOS");
                var value = key?.GetValue("BIOSVersion");
                // The registry value may be a single string or a multi-string array. Any other
                // type is treated as having no entries.
                var values = value switch
                {
                    string s => new[] { s },
                    string[] array => array,
                    _ => Array.Empty<string>()
                };
                // The first entry that parses wins, and its Evidence is replaced by a fixed source
                // label.
                foreach (var item in values)
                {
                    if (TryParseVersion(item, out var version))
                        return version with { Evidence = "Windows SMBIOS/Registry BIOSVersion" };
                }
                return null;
            }

            /// <summary>
            /// Collects scored candidates from the selected file name (base 100) and from
            /// work-folder files whose relative path starts with "container-" (base 90). Compact
            /// matches add 10, so "bios_1205.exe" yields 12.05 at score 110.
            /// </summary>
            private static DetectedFirmwareVersion? DetectSelected(string source, string work)
            {
                var candidates = new List<(DetectedFirmwareVersion Version, int Score)>();
                AddNameCandidate(candidates, Path.GetFileNameWithoutExtension(source), 100,
                    "selected file name");
                if (Directory.Exists(work))
                {
                    foreach (var file in Directory.EnumerateFiles(work, "*", SearchOption.AllDirectories))
                    {
                        var relative = Path.GetRelativePath(work, file);
                        if (!relative.StartsWith("container-", StringComparison.OrdinalIgnoreCase)) continue;
                        AddNameCandidate(candidates, Path.GetFileNameWithoutExtension(file), 90,
                            "embedded payload " + relative);
                    }
                }
                // Without any match, the selected version is unknown.
                if (candidates.Count == 0) return null;
                var bestScore = candidates.Max(x => x.Score);
                // Only top-scoring candidates count, and duplicates collapse by their numeric
                // parts. If two different versions tie, such as 1.2 and 1.3 both at 100, the
                // result is null rather than a guess.
                var distinct = candidates.Where(x => x.Score == bestScore)
                    .Select(x => x.Version)
                    .GroupBy(x => string.Join('.', x.Parts), StringComparer.Ordinal)
                    .Select(x => x.First())
                    .ToArray();
                return distinct.Length == 1 ? distinct[0] : null;
            }

            /// <summary>
            /// A name can add several candidates: at most one compact match (the first four-digit
            /// run) plus one per dotted match, each tagged with its origin in Evidence.
            /// </summary>
            private static void AddNameCandidate(
                List<(DetectedFirmwareVersion Version, int Score)> candidates,
                string name, int baseScore, string evidence)
            {
                var compact = CompactVersion.Match(name);
                if (compact.Success)
                {
                    var digits = compact.Groups[1].Value;
                    // Splits the four digits into two halves, so "0305" gives major 3 and minor 5,
                    // displayed as "3.05".
                    var major = int.Parse(digits[..2], System.Globalization.CultureInfo.InvariantCulture);
                    var minor = int.Parse(digits[2..], System.Globalization.CultureInfo.InvariantCulture);
                    if (major <= 99 && minor <= 99)
                        candidates.Add((new DetectedFirmwareVersion($"{major}.{minor:00}", new[] { major, minor },
                            evidence + " (compact 4-digit version)"), baseScore + 10));
                }

                foreach (Match match in DottedVersion.Matches(name))
                {
                    var parts = match.Groups[3].Success
                        ? new[] {
                            int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                            int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
                            int.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) }
                        : new[] {
                            int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                            int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) };
                    if (parts.Any(x => x > 999)) continue;
                    candidates.Add((new DetectedFirmwareVersion(string.Join(".", parts), parts,
                        evidence + " (separated version)"), baseScore));
                }
            }

            /// <summary>
            /// Dotted form is tried before compact form, and only the first match of either counts.
            /// For "V1.2_abc", Display becomes "1.2" and Parts [1,2]; underscores and hyphens in
            /// the match are shown as dots.
            /// </summary>
            private static bool TryParseVersion(string value,
                [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DetectedFirmwareVersion? version)
            {
                version = null;
                var dotted = DottedVersion.Match(value);
                if (dotted.Success)
                {
                    var parts = dotted.Groups[3].Success
                        ? new[] {
                            int.Parse(dotted.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                            int.Parse(dotted.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
                            int.Parse(dotted.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) }
                        : new[] {
                            int.Parse(dotted.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                            int.Parse(dotted.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) };
                    version = new DetectedFirmwareVersion(
                        dotted.Value.Replace('_', '.').Replace('-', '.'), parts, value);
                    return true;
                }
                // Reached only when no dotted pattern exists. The four-digit split then follows
                // the same two-plus-two rule as AddNameCandidate.
                var compact = CompactVersion.Match(value);
                if (compact.Success)
                {
                    var digits = compact.Groups[1].Value;
                    var major = int.Parse(digits[..2], System.Globalization.CultureInfo.InvariantCulture);
                    var minor = int.Parse(digits[2..], System.Globalization.CultureInfo.InvariantCulture);
                    version = new DetectedFirmwareVersion($"{major}.{minor:00}", new[] { major, minor }, value);
                    return true;
                }
                return false;
            }
        }
    }
}
