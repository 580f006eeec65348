using System.Diagnostics;
using System.Reflection;
using RENDAREN.Firmware.Core.Hii;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;

namespace RENDAREN.Firmware.Tests;

/// <summary>The jobs of RENDAREN.Firmware (033) and RENDAREN.Firmware.Windows (040) on an HII export written here.</summary>
public sealed class FirmwareTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-fw-" + Guid.NewGuid().ToString("N"))).FullName;

    public FirmwareTests()
    {
        UefiHiiExportWriter.WriteFile(In("hii-export.bin"), [new UefiHiiPackageList(new Guid("99999999-8888-7777-6666-555555555555"), PackageStream())]);
        // The captured Setup bytes beside the export: Boot Mode = On, Fast Boot = off, Timeout = 42.
        var header = $"GUID={BitConverter.ToString(SetupGuid.ToByteArray()).Replace("-", "")}&NAME={string.Concat("Setup".Select(c => ((int)c).ToString("x4")))}&PATH=00";
        File.WriteAllBytes(In("hii-config.txt"), System.Text.Encoding.Unicode.GetBytes($"{header}&OFFSET=0&WIDTH=4&VALUE=002A0001"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string In(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Retro_setup_shows_the_export_navigates_stages_a_change_and_plans_the_write()
    {
        var before = Directory.GetFiles(_dir).Select(f => (f, File.GetLastWriteTimeUtc(f))).ToArray();
        Sta(() =>
        {
            using var form = new Form { Size = new Size(1200, 800) };
            // As Program starts it: writes only behind the licence capability.
            var view = new RetroSetupView(null, RENDAREN.Licensing.LicenseRuntime.HasCapability("firmware.write"), false, true) { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            form.Show();
            view.LoadSource(In("hii-export.bin"));
            var screen = Screen(view);
            Assert.Contains("Main    Advanced    Security    Boot    Power    Save & Exit", screen);
            Assert.Matches(@"Boot Mode\s+\[On\]", screen);
            Assert.Matches(@"Fast Boot\s+\[Disabled\]", screen);
            Assert.DoesNotContain("Timeout", screen);                       // suppressed while Boot Mode is On
            for (var i = 0; i < 5; i++) Key(view, Keys.Down);
            Assert.Contains("Boot help", Screen(view));
            Key(view, Keys.Down);
            Key(view, Keys.Enter);
            Assert.Contains("Enter stages the change (dry run).", Screen(view));
            Key(view, Keys.Down);
            Key(view, Keys.Enter);
            screen = Screen(view);
            Assert.Matches(@"! \*Fast Boot\s+\[Disabled→Enabled\]", screen);   // staged, blocked: no backend writes offline
            Assert.Contains("Pending: 1 1 blocked", screen);
            Key(view, Keys.F10);
            File.WriteAllText("/tmp/fw/f10.txt", Screen(view));
            Key(view, Keys.Escape);
            Key(view, Keys.Right);
            Assert.Contains("Advanced", Screen(view).Split('\n')[3]);
        });
        Assert.Equal(before, Directory.GetFiles(_dir).Select(f => (f, File.GetLastWriteTimeUtc(f))).ToArray());
    }

    private static string Screen(RetroSetupView view)
    {
        var screen = (BiosTextScreen)typeof(RetroSetupView).GetMethod("BuildTextScreen", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, null)!;
        return string.Join("\n", Enumerable.Range(0, screen.Height).Select(y => new string([.. Enumerable.Range(0, screen.Width).Select(x => screen[x, y].Glyph)])));
    }

    private static void Key(RetroSetupView view, Keys key) =>
        typeof(RetroSetupView).GetMethod("HandleKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [view, new KeyEventArgs(key)]);

    private static void Sta(Action action)
    {
        Exception? failure = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { failure = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }
}
