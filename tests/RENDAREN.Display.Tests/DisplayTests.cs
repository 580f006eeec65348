/*
 * Exercises the display editor at three levels: the DisplayView WinForms control driven by clicks
 * and value changes, the DisplayLayout rules called directly, and the DisplayGuard worker protocol
 * over a connected named-pipe pair. The view and guard tests use FakeDisplay, whose Calls list
 * shows the order in which capture, preview, commit or restore reached the backend. UI tests run
 * through Ui and pump window messages with PumpUntil until the view shows the expected state. The
 * last two tests start the built RENDAREN.Display.exe as a separate process and check its verbs,
 * exit codes and JSON output against the machine's real screens.
 */
using System.Text;
using System.Text.Json;
using RENDAREN.UI.WinForms;
using Xunit;
using static RENDAREN.Display.Tests.Support;

namespace RENDAREN.Display.Tests;

public sealed class DisplayTests
{
    /// <summary>
    /// Expected messages come from DisplayTexts, so the assertions hold whatever wording those keys
    /// carry.
    /// </summary>
    static readonly string Gap = DisplayTexts.Get("Error_Gap"), Overlap = DisplayTexts.Get("Error_Overlap");

    /// <summary>
    /// Docks the view into a shown 1000 × 760 form so it gets a handle and lays out; the caller
    /// disposes the returned window at the end of the test.
    /// </summary>
    static (Form Window, DisplayView View) Open(DisplayView view)
    {
        var window = new Form { ClientSize = new Size(1000, 760) };
        view.Dock = DockStyle.Fill;
        window.Controls.Add(view);
        window.Show();
        return (window, view);
    }

    [Fact]
    public void ReadsTheXvfbScreenAndShowsIt() => Ui(() =>
    {
        // The parameterless view reads the screens WinForms reports instead of a FakeDisplay.
        var (window, view) = Open(new DisplayView());
        var title = Find<Label>(view, "selectedMonitor");
        // A selected resolution marks the point at which the screens have been read into the view.
        PumpUntil(() => Find<RendarenComboBox>(view, "resolution").SelectedItem is not null);
        var screen = Screen.PrimaryScreen;
        // The title combines the monitor number 1 with the primary screen's device name;
        // resolutions read as width × height.
        Assert.Equal(DisplayTexts.Format("Selected", 1, screen.DeviceName), title.Text);
        Assert.Equal($"{screen.Bounds.Width} × {screen.Bounds.Height}", Find<RendarenComboBox>(view, "resolution").SelectedItem!.ToString());
        // The screens WinForms reports can't be changed: the layout is shown read-only.
        Assert.Equal(DisplayTexts.Get("Unavailable"), Find<Label>(view, "displayMessage").Text);
        Assert.True(Find<RendarenMonitorLayout>(view, "monitorArrangement").ReadOnly);
        Find<RendarenToolbarButton>(view, "identify").PerformClick();
        // Identify opens monitor-identifier windows; exactly one visible one, captioned "1", is
        // expected for this screen.
        Assert.Equal(["1"], Application.OpenForms.OfType<RendarenMonitorIdentifier>().Where(f => f.Visible).Select(f => f.Text));
        window.Dispose();
    });

    [Fact]
    public void ArrangingMonitorsIsValidatedAndAppliedThroughTheGuard() => Ui(() =>
    {
        // FakeDisplay starts with A at 0, 0 (1920 × 1080, primary) and B at 1920, 0 (1280 × 1024),
        // touching along A's right edge.
        var display = new FakeDisplay();
        var (window, view) = Open(new DisplayView(display, new DisplayPreviewClient(display)));
        var diagram = Find<RendarenMonitorLayout>(view, "monitorArrangement");
        var message = Find<Label>(view, "displayMessage");
        var x = Find<RendarenNumericUpDown>(view, "positionX");
        var apply = Find<RendarenToolbarButton>(view, "applyDisplay");
        // Waits until loading has selected A and enabled the position fields before any edit is
        // made.
        PumpUntil(() => diagram.SelectedMonitorId == "A" && x.Enabled);
        diagram.SelectedMonitorId = "B";
        // B's left edge at 2500 leaves 580 pixels between it and A's right edge at 1920.
        x.Value = 2500;
        Assert.Equal(Gap, message.Text);
        // At 1000, B spans 1000 to 2280 and covers the right 920 pixels of A; while the layout is
        // invalid Apply stays disabled.
        x.Value = 1000;
        Assert.Equal(Overlap, message.Text);
        Assert.False(apply.Enabled);
        // B becomes the main display: the layout moves so that B sits at 0, 0.
        x.Value = 1920;
        Find<RendarenCheckBox>(view, "primaryMonitor").Checked = true;
        Assert.True(apply.Enabled);
        // Arms a timer that clicks Yes in the modal confirmation dialog; it must be set up before
        // Apply is clicked, because the modal dialog keeps PerformClick from returning until it
        // closes.
        OnForm<RendarenDialog>(dialog => Descendants(dialog).First(b => b.DialogResult == DialogResult.Yes).PerformClick());
        apply.PerformClick();
        // The commit reaches the fake through the preview client, so the test waits for it and for
        // the view to leave its busy state.
        PumpUntil(() => display.Calls.Contains("commit") && !view.IsBusy);
        Assert.Equal(["capture", "preview", "commit"], display.Calls);
        // The previewed change holds the shifted layout: A moved by -1920 to the left of B, and B,
        // now primary, at the origin.
        Assert.Equal([(-1920, 0, false), (0, 0, true)], display.Previewed!.Monitors.Select(m => (m.X, m.Y, m.Primary)));
        // After the commit the view holds no pending edit.
        Assert.False(view.HasChanges);
        window.Dispose();
    });

    [Fact]
    public void DiscardAfterTheDisplaysChangedShowsTheNewLayout() => Ui(() =>
    {
        var display = new FakeDisplay();
        var (window, view) = Open(new DisplayView(display, new DisplayPreviewClient(display)));
        var diagram = Find<RendarenMonitorLayout>(view, "monitorArrangement");
        var message = Find<Label>(view, "displayMessage");
        var x = Find<RendarenNumericUpDown>(view, "positionX");
        PumpUntil(() => diagram.SelectedMonitorId == "A" && x.Enabled);
        diagram.SelectedMonitorId = "B";
        // This overlapping edit is still pending when the backend changes under it.
        x.Value = 1000;
        // The displays change while the edit is pending: B now sits left of A.
        display.State = display.State with { Monitors = display.State.Monitors.Select(m => m.Id == "B" ? m with { X = -1280 } : m).ToArray() };
        ((System.Windows.Forms.Timer)typeof(DisplayView).GetField("refreshTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(view)!).Start();
        // The view answers the changed backend with the Error_Stale message while the edit is
        // still pending.
        PumpUntil(() => message.Text == DisplayTexts.Get("Error_Stale"));
        // Discard drops the pending edit and reloads, after which the stale message must clear.
        Find<RendarenToolbarButton>(view, "discardDisplay").PerformClick();
        PumpUntil(() => message.Text != DisplayTexts.Get("Error_Stale") && x.Enabled);
        // Selecting B again makes positionX show B's reloaded X of -1280, not the discarded 1000.
        diagram.SelectedMonitorId = "B";
        Assert.Equal(-1280, x.Value);
        Assert.False(view.HasChanges);
        window.Dispose();
    });

    /// <summary>
    /// Walks the control tree depth first, yielding each control before its own children, and keeps
    /// only the buttons, so the dialog's Yes button is found wherever it is nested.
    /// </summary>
    static IEnumerable<Button> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c)).OfType<Button>();

    [Fact]
    public void LayoutRules()
    {
        // Validate returns a list of error keys, empty when the layout is acceptable.
        var state = new FakeDisplay().State;
        var edits = state.Monitors.Select(MonitorEdit.From).ToArray();
        IReadOnlyList<string> Check(params MonitorEdit[] e) => DisplayLayout.Validate(state, new(state.Fingerprint, e));
        Assert.Empty(Check(edits));
        // B's top at 1085 is 5 pixels below A's bottom at 1080, so the two no longer touch.
        Assert.Equal(["Gap"], Check(edits[0], edits[1] with { Y = 1080 + 5 }));
        // At 1919 B overlaps A by one pixel; the same layout is also reported as Gap, after
        // Overlap.
        Assert.Equal(["Overlap", "Gap"], Check(edits[0], edits[1] with { X = 1919 }));
        // B directly above A: its 1024 rows end at y = 0, A's top edge, and both start at X 0, so
        // the layout is valid.
        Assert.Empty(Check(edits[0], edits[1] with { X = 0, Y = -1024 }));
        Assert.Equal(["Primary"], Check(edits[0] with { Primary = false }, edits[1]));
        // Both monitors shifted 5 pixels right still touch, but the primary no longer sits at 0,
        // 0, which is reported as Primary.
        Assert.Equal(["Primary"], Check(edits[0] with { X = 5 }, edits[1] with { X = 1925 }));
        // A change that leaves out monitor B fails with Identity.
        Assert.Equal(["Identity"], Check(edits[0]));
        // Only modes listed in FakeDisplay.Modes are accepted: 1280 × 1024 exists at 60 and 75 Hz
        // but not at 144.
        Assert.Equal(["Mode"], Check(edits[0], edits[1] with { Hertz = 144 }));
        Assert.Empty(Check(edits[0], edits[1] with { Hertz = 75 }));
        // A portrait rotation needs the mode with width and height swapped.
        Assert.Empty(Check(edits[0], edits[1] with { Width = 1024, Height = 1280, Rotation = 1 }));
        // A rotation value of 4 is rejected with Bounds.
        Assert.Equal(["Bounds"], Check(edits[0], edits[1] with { Rotation = 4 }));
        // A fingerprint that differs from the state's gives only Stale.
        Assert.Equal(["Stale"], DisplayLayout.Validate(state, new("other", edits)));
        // A state with Writable false gives only ReadOnly, even for the unchanged layout.
        Assert.Equal(["ReadOnly"], DisplayLayout.Validate(state with { Writable = false }, new(state.Fingerprint, edits)));
        // Asking for the "mirror" topology gives Topology.
        Assert.Equal(["Topology"], DisplayLayout.Validate(state, new(state.Fingerprint, [], "mirror")));

        var scattered = new[] { edits[0], edits[1] with { X = -5000, Y = 300 } };
        // SideBySide resets Y to 0 and closes the 5000-pixel spread: the two results touch, one at
        // -1280, B's width, and one at 0, 0.
        Assert.Equal([(-1280, 0), (0, 0)], DisplayLayout.SideBySide(scattered).Select(m => (m.X, m.Y)));
        // Aligning B to A's centre puts it (1080 - 1024) / 2 = 28 pixels down; bottom alignment
        // uses the full 56-pixel difference. X stays 1920.
        Assert.Equal([(0, 0), (1920, 28)], DisplayLayout.Align(edits, "A", "center").Select(m => (m.X, m.Y)));
        Assert.Equal([(0, 0), (1920, 56)], DisplayLayout.Align(edits, "A", "bottom").Select(m => (m.X, m.Y)));
    }

    [Fact]
    public async Task GuardRevertsWhenTheCountdownEnds()
    {
        var display = new FakeDisplay();
        var before = display.State;
        var (owner, worker) = await Pipes();
        var change = new DisplayChange(before.Fingerprint, before.Monitors.Select(MonitorEdit.From).Select(m => m.Id == "B" ? m with { Y = 100 } : m).ToArray());
        // The guard runs on the worker end with a one-second countdown and is awaited only after
        // its last reply.
        var run = DisplayGuard.RunAsync(worker, display, () => true, seconds: 1);
        var reader = new StreamReader(owner);
        await Send(owner, new GuardCommand("preview", change));
        // The first reply confirms the preview with the seconds left and the state after B moved
        // to y = 100.
        var preview = await DisplayGuard.ReadAsync<GuardReply>(reader, default);
        Assert.Equal(("preview", 1, 100), (preview.Status, preview.Seconds, preview.State!.Monitors[1].Y));
        // No decision arrives: the captured configuration comes back.
        var last = await DisplayGuard.ReadAsync<GuardReply>(reader, default);
        // The guard's exit code is 0 for a revert caused by the countdown.
        Assert.Equal(("reverted", 0), (last.Status, await run));
        Assert.Equal(["capture", "preview", "restore"], display.Calls);
        // Restore put back the very object CaptureRestorePoint returned.
        Assert.Same(before, display.State);
    }

    [Fact]
    public async Task GuardRefusesAndRecovers()
    {
        // Runs one guard session on a new FakeDisplay: sends the built command, or a bare newline
        // when the builder returns null, and answers any successful preview with revert so the
        // guard ends; returns the exit code, the last reply and the fake.
        async Task<(int Exit, GuardReply Reply, FakeDisplay Display)> Run(Func<DisplayState, GuardCommand?> command, bool allowed = true, Exception? fail = null)
        {
            var display = new FakeDisplay { FailPreview = fail };
            var (owner, worker) = await Pipes();
            using (owner) using (worker)
            {
                var run = DisplayGuard.RunAsync(worker, display, () => allowed, 30);
                if (command(display.State) is { } sent) await Send(owner, sent); else owner.WriteByte((byte)'\n');
                var reply = await DisplayGuard.ReadAsync<GuardReply>(new StreamReader(owner), default);
                if (reply.Status == "preview") { await Send(owner, new GuardCommand("revert")); reply = await DisplayGuard.ReadAsync<GuardReply>(new StreamReader(owner), default); }
                return (await run, reply, display);
            }
        }
        // Builds a preview that moves only B to the given X.
        GuardCommand Move(DisplayState s, int x) => new("preview", new(s.Fingerprint, s.Monitors.Select(MonitorEdit.From).Select(m => m.Id == "B" ? m with { X = x } : m).ToArray()));

        var denied = await Run(s => Move(s, 1920), allowed: false);
        // With previews not allowed the guard replies denied and exits with 78.
        Assert.Equal((78, "denied"), (denied.Exit, denied.Reply.Status));
        var overlap = await Run(s => Move(s, 100));
        // B at 100 overlaps A; the reply carries the validation keys joined by commas and the exit
        // code is 65.
        Assert.Equal((65, "invalid", "Overlap,Gap"), (overlap.Exit, overlap.Reply.Status, overlap.Reply.Error));
        var garbage = await Run(_ => null);
        // An empty line is not a command and is answered like an invalid one.
        Assert.Equal((65, "invalid"), (garbage.Exit, garbage.Reply.Status));
        var failed = await Run(s => Move(s, 1920), fail: new InvalidOperationException("driver said no"));
        // An exception from Preview becomes a failed reply with its message and exit code 1, and
        // the captured state is still restored.
        Assert.Equal((1, "failed", "driver said no"), (failed.Exit, failed.Reply.Status, failed.Reply.Error));
        Assert.Equal(["capture", "preview", "restore"], failed.Display.Calls);
        var reverted = await Run(s => Move(s, 1920));
        Assert.Equal((0, "reverted"), (reverted.Exit, reverted.Reply.Status));
        // Denied and invalid requests are turned away before the backend's Preview is ever called.
        Assert.All(new[] { denied, overlap, garbage }, r => Assert.DoesNotContain("preview", r.Display.Calls));
    }

    static async Task Send(Stream pipe, GuardCommand command)
    {
        // One JSON document followed by LF, the framing ReadAsync expects.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(command) + "\n");
        await pipe.WriteAsync(bytes, 0, bytes.Length);
    }

    [Fact]
    public async Task PreviewProtocol()
    {
        // One LF-terminated JSON document per call; a last line without LF still counts; then the end of the stream.
        var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("{\"Action\":\"keep\"}\n{\"Action\":\"revert\"}")));
        Assert.Equal("keep", (await DisplayGuard.ReadAsync<GuardCommand>(reader, default)).Action);
        Assert.Equal("revert", (await DisplayGuard.ReadAsync<GuardCommand>(reader, default)).Action);
        // Reading past the last document at the end of the stream throws IOException.
        await Assert.ThrowsAsync<IOException>(() => DisplayGuard.ReadAsync<GuardCommand>(reader, default));
        // A literal JSON null is refused rather than returned.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DisplayGuard.ReadAsync<GuardCommand>(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("null\n"))), default));
        // A line one byte longer than 256 KiB, with no LF, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DisplayGuard.ReadAsync<GuardCommand>(new StreamReader(new MemoryStream(new byte[256 * 1024 + 1].Select(_ => (byte)' ').ToArray())), default));

        // A pipe name without the "rendaren-display-" prefix is refused with 64.
        Assert.Equal(64, await DisplayGuard.ConnectWorkerAsync("other-pipe", () => true));
        // The prefix plus 90 characters is also refused, so names have a length limit.
        Assert.Equal(64, await DisplayGuard.ConnectWorkerAsync("rendaren-display-" + new string('x', 90), () => true));
        // TryRun claims the --display-guard switch even with a bad pipe name and reports exit 64;
        // other switches are left to the caller.
        Assert.True(DisplayWorker.TryRun(["--display-guard", "bad"], out var exit));
        Assert.Equal(64, exit);
        Assert.False(DisplayWorker.TryRun(["--export", "x"], out _));
        // One guarded preview per session: a second worker leaves at once. It runs on its own thread,
        // because a pool thread may be the one that owns the mutex here, and a mutex lets its owner in again.
        using (new Mutex(true, @"Local\RENDAREN.Display.Preview-" + System.Diagnostics.Process.GetCurrentProcess().SessionId))
        {
            var busy = 0;
            // busy is written by the thread and read only after Join.
            var second = new Thread(() => DisplayWorker.TryRun(["--display-guard", "rendaren-display-x"], out busy));
            second.Start();
            second.Join();
            Assert.Equal(75, busy);
        }

        // The owner side: a profile is previewed, kept, and committed by the worker.
        var display = new FakeDisplay();
        var profile = DisplayProfiles.Capture(display.State, display.State.Monitors.Select(MonitorEdit.From).Select(m => m.Id == "B" ? m with { Y = 56 } : m).ToArray());
        // Ids are replaced before the save-and-load round trip, so the profile must still apply
        // when none of its ids match the current monitors.
        var saved = DisplayProfiles.Deserialize(DisplayProfiles.Serialize(profile with { Monitors = profile.Monitors.Select(m => m with { Id = "stale-" + m.Id }).ToArray() }));
        // BeginAsync starts the guarded preview of the profile; await using ends the session when
        // the block closes.
        await using (var session = await new DisplayPreviewClient(display).BeginAsync(new GuardCommand("profile", Profile: saved)))
        {
            Assert.Equal(56, session.Preview.State!.Monitors[1].Y);
            // Deciding to keep the preview commits it.
            Assert.Equal("committed", (await session.DecideAsync(true)).Status);
        }
        Assert.Equal(["capture", "preview", "commit"], display.Calls);
    }

    [Fact]
    public void ProfilesAreSavedListedAppliedAndDeleted()
    {
        // A unique data folder per run, passed to the program as XDG_DATA_HOME and deleted in
        // finally.
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-display-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            Assert.Equal(0, Exe(data, "--cli", "save", "work").Exit);
            // Saving under an existing name fails.
            Assert.NotEqual(0, Exe(data, "--cli", "save", "work").Exit);
            var file = Path.Combine(data, "RENDAREN", "Display", "Profiles", "work.json");
            // Profiles land under RENDAREN/Display/Profiles in the data folder, one JSON file per
            // name.
            Assert.Equal(Screen.PrimaryScreen.Bounds.Width, DisplayProfiles.Load(file).Monitors[0].Width);
            Assert.Equal("work", Exe(data, "--cli", "list").Out.Trim());
            // The screens here are read-only: the guard refuses the preview and nothing changes.
            var apply = Exe(data, "--cli", "apply", "work", "--format", "json");
            Assert.Equal(1, apply.Exit);
            Assert.Equal(DisplayTexts.Get("Error_ReadOnly"), JsonDocument.Parse(apply.Out).RootElement.GetProperty("error").GetProperty("message").GetString());
            Assert.Equal(0, Exe(data, "--cli", "delete", "work").Exit);
            // Deleting a profile that is no longer there exits with 1.
            Assert.Equal(1, Exe(data, "--cli", "delete", "work").Exit);
            Assert.Equal("", Exe(data, "--cli", "list").Out.Trim());
            // A name that leads out of the profiles folder is refused with 2.
            Assert.Equal(2, Exe(data, "--cli", "save", "../escape").Exit);
            var export = Path.Combine(data, "layout.json");
            Assert.Equal(0, Exe(data, "--export", export).Exit);
            // --export writes the current layout as a profile whose Origin is "current".
            Assert.Equal("current", DisplayProfiles.Load(export).Origin);
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void CliShowsTheLayoutAsTextAndJson()
    {
        // show only reads, so the shared temp folder serves as the data folder.
        var data = Path.GetTempPath();
        var screen = Screen.PrimaryScreen.Bounds;
        var text = Exe(data, "--cli", "show");
        Assert.True(text.Exit == 0, text.Error + text.Out);
        Assert.Contains($"{screen.Width} × {screen.Height}", text.Out);
        // --display-cli accepts the same verbs; with --format json the output is an envelope of
        // command, exitCode and data.
        var json = Exe(data, "--display-cli", "show", "--format", "json");
        var root = JsonDocument.Parse(json.Out).RootElement;
        Assert.Equal(("show", 0), (root.GetProperty("command").GetString(), root.GetProperty("exitCode").GetInt32()));
        Assert.Equal(screen.Height, root.GetProperty("data").GetProperty("monitors")[0].GetProperty("height").GetInt32());
        // The real screens are reported as not writable.
        Assert.False(root.GetProperty("data").GetProperty("writable").GetBoolean());
        // rotate without arguments exits with 2.
        Assert.Equal(2, Exe(data, "--cli", "rotate").Exit);
    }
}
