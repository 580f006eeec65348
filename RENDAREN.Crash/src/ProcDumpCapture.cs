/*
 * Lets the user pick a running process and agree to a capture, then writes a triage dump of it
 * with ProcDump. The dialog fills its list once, when it is constructed. It enables Continue only
 * while a listed process is selected and consent is checked. On Continue it stores the chosen
 * ProcDumpCaptureRequest and closes with OK. CrashTriageCaptureRunner then locates ProcDump,
 * reports progress through the messages callback and wraps the runner's result together with the
 * process id.
 */
using System.Diagnostics;
using RENDAREN.ExternalTools;

namespace RENDAREN.Crash;

/// <summary>The process a triage dump is captured from.</summary>
public sealed record ProcDumpCaptureRequest(int ProcessId, string ProcessName)
{
    /// <summary>
    /// Uses local time and is recomputed on every read, so two reads a second apart can differ.
    /// </summary>
    public string DefaultFileName => $"{ProcessName}_{ProcessId}_{DateTime.Now:yyyyMMdd_HHmmss}.dmp";
}

/// <summary>The triage dump written and how it was captured.</summary>
public sealed record CrashTriageCaptureResult(string OutputPath, ProcessDumpCapture Capture);

/// <summary>Asks which process to capture and for the consent the capture needs.</summary>
public sealed class ProcDumpCaptureDialog : Form
{
    /// <summary>
    /// With IntegralHeight off, the list fills its docked area exactly rather than snapping to
    /// whole rows.
    /// </summary>
    readonly ListBox processes = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly CheckBox consent = new() { Dock = DockStyle.Bottom, AutoSize = true, Text = Strings.Triage_Consent };

    /// <summary>
    /// Stays null unless Continue was clicked.
    /// </summary>
    public ProcDumpCaptureRequest? Request { get; private set; }

    public ProcDumpCaptureDialog()
    {
        Text = Strings.Triage_Title;
        Size = new Size(520, 480);
        StartPosition = FormStartPosition.CenterParent;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = Strings.Triage_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true };
        var capture = new Button { Text = Strings.Triage_Continue, AutoSize = true, Enabled = false };
        buttons.Controls.AddRange([cancel, capture]);
        // Docking lays out the last added control first. The buttons take the very bottom, with
        // the consent box and the privacy label stacked above them, and the list, added first,
        // fills whatever remains.
        Controls.Add(processes);
        Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, Text = Strings.Triage_ChooseProcess + "\r\n" + Strings.Triage_ChooseProcessHelp });
        Controls.Add(new Label { Dock = DockStyle.Bottom, AutoSize = true, Text = Strings.Triage_Privacy });
        Controls.Add(consent);
        Controls.Add(buttons);
        AcceptButton = capture;
        CancelButton = cancel;
        // Each Process is disposed as soon as its id and name are copied, so processes that exit
        // later stay listed.
        var list = Process.GetProcesses().Select(p => { using (p) return new ProcDumpCaptureRequest(p.Id, p.ProcessName); })
            .OrderBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase).ToList();
        processes.Items.AddRange([.. list.Select(p => (object)$"{p.ProcessName} ({p.ProcessId})")]);
        // A placeholder is added when nothing was listed; Update's bound check keeps it from
        // enabling Continue.
        if (list.Count == 0) processes.Items.Add(Strings.Triage_NoProcesses);
        void Update() => capture.Enabled = consent.Checked && processes.SelectedIndex >= 0 && processes.SelectedIndex < list.Count;
        processes.SelectedIndexChanged += (_, _) => Update();
        consent.CheckedChanged += (_, _) => Update();
        capture.Click += (_, _) =>
        {
            // SelectedIndex is in range here because the button is enabled only after Update has
            // checked it against the list.
            Request = list[processes.SelectedIndex];
            DialogResult = DialogResult.OK;
        };
    }
}

/// <summary>Captures a triage dump of one process with Sysinternals ProcDump (Windows only).</summary>
public static class CrashTriageCaptureRunner
{
    /// <summary>
    /// messages receives the same growing list after each step: first with the running line, then
    /// with the completed line as well.
    /// </summary>
    public static async Task<CrashTriageCaptureResult> CaptureAsync(string outputPath, ProcDumpCaptureRequest request,
        Action<IReadOnlyList<string>> messages, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(Strings.NotAvailable);
        var tool = SysinternalsCatalog.Find("procdump") ?? throw new InvalidOperationException(Strings.NotAvailable);
        var installation = ExternalToolLocator.Discover(tool) ?? throw new FileNotFoundException(Strings.NotAvailable, tool.Name);
        var log = new List<string> { Strings.Triage_Running };
        messages(log);
        var result = await ExternalToolRunner.CaptureTriageAsync(tool, installation, request.ProcessId, outputPath,
            installation.Trusted, true, cancellationToken);
        log.Add(Strings.Triage_Completed);
        messages(log);
        // The returned path comes from the runner's result rather than from outputPath. The
        // capture record pairs the process id with the tool version and capture time.
        return new(result.OutputPath, new ProcessDumpCapture(request.ProcessId, result.ExecutableVersion, result.CapturedAtUtc));
    }
}
