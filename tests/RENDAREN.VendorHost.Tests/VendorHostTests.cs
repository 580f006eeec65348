/*
 * Tests the launcher for a vendor helper process, the helper's line protocol, the app's vendor tab
 * and the server manager's JSON messages. Helper writes a shell script that saves its arguments
 * next to itself and runs the given body. The launcher reads that script's output lines up to
 * READY, after which the test connects to the named pipe given after --pipe and sends the messages
 * a helper would send.
 */
using System.IO.Pipes;
using RENDAREN.App;
using RENDAREN.Core;
using RENDAREN.Devices;
using RENDAREN.VendorHost.Runtime;
using Xunit;

namespace RENDAREN.VendorHost.Tests;

public sealed class VendorHostTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, deleted in Dispose.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-vendorhost-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Plays the helper (RENDAREN.VendorHost.Legacy): a script that prints the protocol, keeps its arguments and stays alive.
    private string Helper(string body)
    {
        var path = Path.Combine(dir, "helper.sh");
        // The script first writes all its arguments to "<script>.args", where the tests read them
        // back, and then runs the body.
        File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n" + body + "\n");
        // chmod +x lets the launcher start the script directly as a program.
        System.Diagnostics.Process.Start("chmod", "+x " + path)!.WaitForExit();
        return path;
    }

    [Fact]
    public async Task LauncherReadsReadyAndRoutesTheHelpersNavigationMessages()
    {
        // The helper prints VISUAL_RENDER before READY. %7C in a value decodes to '|', so values
        // may contain the field separator. sleep 30 keeps the process alive until the session is
        // disposed.
        var helper = Helper("""
            echo "VISUAL_RENDER|samples=384|unique=2|nonBlack=0|size=640x420"
            echo "READY|pid=$$|hwnd=1A2B|device=1532:0084:PM1234|layout=0|plugin=a%7Cb|width=640|height=420|visualChildren=1"
            sleep 30
            """);
        using var session = await new LegacyVendorHostLauncher(helper).LaunchAsync("razer.synapse3",
            new DeviceIdentity(VendorId: 0x1532, ProductId: 0x84, SerialNumber: "PM1234"), 0x10, 640, 420, CancellationToken.None);
        Assert.Equal("1532:0084:PM1234", session.Ready.DeviceKey);
        Assert.Equal((nint)0x1A2B, session.Ready.Handle);
        Assert.Equal("a|b", session.Ready["plugin"]);
        Assert.Equal("640x420", session.VisualRender?["size"]);
        var args = File.ReadAllText(helper + ".args");
        // The product id 0x84 is passed as four hex digits, 0x0084, and the parent handle as 0x10.
        Assert.Contains("--vendor razer.synapse3 --parent 0x10 --vid 0x1532 --pid 0x0084 --width 640 --height 420", args);
        Assert.Contains("--serial PM1234", args);

        var routed = new TaskCompletionSource<VendorNavigationRequestedEventArgs>();
        session.NavigationRequested += (_, e) => routed.TrySetResult(e);
        // The pipe name is the token after --pipe in the saved arguments; Trim strips the newline
        // that echo added.
        var pipeName = args.Split(' ').SkipWhile(arg => arg != "--pipe").ElementAt(1).Trim();
        // Disposing the writer and the pipe flushes both lines and closes the connection before
        // the test waits.
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
        {
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine("HELLO|key=1532:0084:PM1234|vid=1532|pid=0084|serial=PM1234|name=Naga");
            writer.WriteLine("NAVIGATE|target=rendaren.usb|key=1532:0084:PM1234|vid=1532|pid=0084|serial=PM1234|name=Naga%7CPro");
        }
        // Task.Delay puts a ten second limit on the wait, so a missing event fails the test
        // instead of hanging it.
        Assert.Same(routed.Task, await Task.WhenAny(routed.Task, Task.Delay(10000)));
        var request = await routed.Task;
        Assert.Equal("rendaren.usb", request.Target);
        Assert.Equal(new ushort?[] { 0x1532, 0x84 }, new[] { request.Device.VendorId, request.Device.ProductId });
        Assert.Equal(("PM1234", "Naga|Pro"), (request.Device.SerialNumber, request.Device.ProductName));
        session.Dispose();
        // Disposing the session ends the still sleeping helper.
        Assert.True(session.HasExited);
    }

    [Fact]
    public async Task HelperThatEndsBeforeReadyFailsWithItsOwnAnswer()
    {
        // The helper exits with code 2 before READY. The launcher's exception message is the
        // helper's error line, and a missing helper file raises FileNotFoundException.
        var helper = Helper("echo \"VISUAL_RENDER|error=x\"\necho \"Unsupported vendor adapter 'x'.\" >&2\nexit 2");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => new LegacyVendorHostLauncher(helper)
            .LaunchAsync("x", new DeviceIdentity(), 0, 640, 420, CancellationToken.None));
        Assert.Equal("Unsupported vendor adapter 'x'.", failure.Message);
        await Assert.ThrowsAsync<FileNotFoundException>(() => new LegacyVendorHostLauncher(helper + ".missing")
            .LaunchAsync("x", new DeviceIdentity(), 0, 640, 420, CancellationToken.None));
    }

    [Fact]
    public void DeviceLinesOfTheHelpersListAreRead()
    {
        // A trailing carriage return is accepted, %7C decodes to '|', and a blank line parses to
        // null.
        var line = VendorHostMessage.Parse("DEVICE|key=1532:0084:1F|vid=1532|pid=0084|serial=UNKNOWN|handle=1F|layout=2|name=Naga%7CPro\r")!;
        Assert.Equal(("DEVICE", "1532:0084:1F", "2", "Naga|Pro"), (line.Kind, line.DeviceKey, line["layout"], line.Device.ProductName));
        Assert.Null(VendorHostMessage.Parse(" "));
    }

    [Fact]
    public void AppsVendorTabShowsTheHelpersNotAvailableAnswer()
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                // The settings path is pointed into the temporary folder, and the finally clears
                // it again, so the app does not read or write the user's own settings.
                Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));
                using var form = new MainForm(UserSettings.Load());
                _ = form.Handle;
                Program.Register(form);
                form.Show();
                form.OpenTool(new ToolEntry("razer-synapse", "Razer Synapse", "devices", "", "", ToolKind.Diagnostic, "razer-synapse"));
                var tab = ((TabControl)form.Controls.Find("tabs", true).Single()).SelectedTab;
                Label? state = null;
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Messages are pumped for up to 30 seconds until a visible label in the tab shows
                // the helper's answer. The label adds the app's own sentence in front of it.
                while (DateTime.UtcNow < deadline && !(state?.Text.Contains("No matching vendor device was found.") ?? false))
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                    state = Labels(tab).FirstOrDefault(label => label.Visible);
                }
                Assert.Equal("Razer Synapse konnte nicht eingebettet werden.\n\nNo matching vendor device was found.", state?.Text);
            }
            catch (Exception e) { failure = e; }
            finally { Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw new Exception(failure.ToString(), failure);
    }

    /// <summary>
    /// Collects labels at every depth: the direct children first, then those inside each child.
    /// </summary>
    private static IEnumerable<Label> Labels(Control root) =>
        root.Controls.OfType<Label>().Concat(root.Controls.Cast<Control>().SelectMany(Labels));
}

public sealed class ServerManagerProtocolTests
{
    [Fact]
    public void ParsesTheHostsMessagesAndRefusesOthers()
    {
        // State, Handle and Text are read from the JSON, so Handle 4660 is 0x1234 and a null Text
        // stays null.
        var ready = RENDAREN.App.Hosting.ServerManagerProtocol.Parse("""{"State":"Ready","Handle":4660,"Text":null}""");
        Assert.Equal(("Ready", 0x1234L, (string?)null), (ready.State, ready.Handle, ready.Text));
        var tool = RENDAREN.App.Hosting.ServerManagerProtocol.Parse("""{"State":"OpenTool","Handle":0,"Text":"{\"Path\":\"C:\\\\services.msc\"}"}""");
        // Text is passed through as a raw string, so nested JSON is not parsed.
        Assert.Equal("""{"Path":"C:\\services.msc"}""", tool.Text);
        // A JSON null and text that is not JSON both throw a JsonException subtype rather than
        // returning a message.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => RENDAREN.App.Hosting.ServerManagerProtocol.Parse("null"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => RENDAREN.App.Hosting.ServerManagerProtocol.Parse("Stage: loading"));
    }
}
