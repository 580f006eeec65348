/*
 * Shows a file's alternate data streams and hard links in two tabs, reading both on background
 * tasks after a permission check. SetScope selects the file and clears old results.
 * InspectFileAsync runs the two reads in parallel and presents them, and the refresh button
 * re-runs it for the current scope. The operation field holds the token source of the one current
 * read. A new read, a scope change or disposal cancels it, and a read writes results only while it
 * is still current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.Versioning;

using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.ExternalTools;
using RENDAREN.Management;
using RENDAREN.SDK;

namespace RENDAREN.Storage;

/// <summary>Alternate data streams and hard links of one file, read on request.</summary>
internal sealed class FileMetadataView : UserControl, IPaletteAware
{
    /// <summary>
    /// Path of the selected file, or null when none is selected.
    /// </summary>
    string? scope;
    CancellationTokenSource? operation;
    readonly RendarenTabControl tabs = new() { Dock = DockStyle.Fill };
    readonly RendarenResultTable streams = new() { Name = "fileStreamResults", Dock = DockStyle.Fill };
    readonly RendarenResultTable links = new() { Name = "fileHardLinkResults", Dock = DockStyle.Fill };
    readonly Label status = new() { AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(8) };
    readonly RendarenButton refresh = new() { Text = SpaceTexts.Scan, AutoSize = true, Dock = DockStyle.Bottom };

    public FileMetadataView()
    {
        Name = "fileMetadataView";
        Dock = DockStyle.Fill;
        tabs.TabPages.AddRange([new(SpaceTexts.NtfsStreams) { Controls = { streams } }, new(SpaceTexts.NtfsFindLinks) { Controls = { links } }]);
        Controls.Add(tabs); Controls.Add(status); Controls.Add(refresh);
        refresh.Click += async (_, _) => { if (scope is not null) await InspectFileAsync(scope); };
        SetScope(null);
    }

    /// <summary>Selects the file to inspect and clears the previous results.</summary>
    internal void SetScope(string? path)
    {
        // Reselecting the same path, ignoring case, keeps the results. The Length check lets the
        // constructor's first call with null through, because status is still empty at that point.
        if (string.Equals(scope, path, StringComparison.OrdinalIgnoreCase) && status.Text.Length > 0) return;
        operation?.Cancel();
        scope = path;
        streams.ClearRecords(); links.ClearRecords();
        status.Text = path ?? SpaceTexts.NtfsSelectFile;
        refresh.Enabled = path is not null;
    }

    internal async Task InspectFileAsync(string path)
    {
        // SetScope clears results only for a new path. The Cancel that follows also stops a read
        // of the same path, which SetScope left running.
        SetScope(path);
        operation?.Cancel();
        // Disposed when the method ends. Other calls only compare this instance with operation.
        using var capture = new CancellationTokenSource();
        operation = capture;
        refresh.Enabled = false;
        status.Text = $"{path}\r\n{SpaceTexts.NtfsCapturing}";
        // The finally clause clears operation and re-enables refresh only while this call is still
        // current, so a newer read keeps its own state.
        try
        {
            if (!RendarenPermissions.Demand(this, "rendaren.external-tools.read", SpaceTexts.NtfsEvidenceTitle))
            {
                status.Text = $"{path}\r\n{SpaceTexts.NtfsNotApproved}";
                return;
            }
            // Each read runs on the thread pool and passes through Read, so an expected failure in
            // one read becomes a failed result without stopping the other.
            var reads = await Task.WhenAll(Task.Run(() => Read("file-streams", () => WindowsDiagnosticData.FileStreams(path, capture.Token)), capture.Token),
                Task.Run(() => Read("file-hardlinks", () => WindowsDiagnosticData.HardLinks(path, capture.Token)), capture.Token));
            // After the await, results are dropped if the control was disposed, this read was
            // cancelled, or a newer read has replaced it in operation.
            if (IsDisposed || capture.IsCancellationRequested || operation != capture) return;
            RendarenDiagnosticResults.Present(streams, reads[0]);
            RendarenDiagnosticResults.Present(links, reads[1]);
            // The capture time comes from the streams read, while coverage is shown for both
            // reads, streams first.
            status.Text = $"{path}\r\n{reads[0].CapturedAtUtc.ToLocalTime():g} · {RendarenDiagnosticResults.CoverageLabel(reads[0].Coverage)} / {RendarenDiagnosticResults.CoverageLabel(reads[1].Coverage)}";
        }
        catch (OperationCanceledException) { return; }
        finally { if (operation == capture) { operation = null; if (!IsDisposed) refresh.Enabled = scope is not null; } }
    }

    /// <summary>
    /// Turns the listed exception types into a DiagnosticData with status failed, empty tables, the
    /// current time and the exception message. Other exceptions still propagate.
    /// </summary>
    static DiagnosticData Read(string feature, Func<DiagnosticData> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.ComponentModel.Win32Exception)
        { return new(feature, "Windows", Environment.OSVersion.VersionString, DateTimeOffset.UtcNow, "failed", [], [], string.Empty, ex.Message); }
    }

    public void ApplyPalette(ThemePalette palette)
    {
        BackColor = palette.Surface; ForeColor = palette.Text;
        PaletteControls.Apply(tabs, palette); PaletteControls.Apply(refresh, palette);
        status.ForeColor = palette.Muted;
        streams.ApplyPalette(palette); links.ApplyPalette(palette);
    }

    /// <summary>
    /// Cancels a running read, so its continuation finds the source cancelled and writes nothing to
    /// disposed controls.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) operation?.Cancel(); base.Dispose(disposing); }
}
