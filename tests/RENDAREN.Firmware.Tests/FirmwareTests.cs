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

    public FirmwareTests() =>
        UefiHiiExportWriter.WriteFile(In("hii-export.bin"), [new UefiHiiPackageList(new Guid("99999999-8888-7777-6666-555555555555"), PackageStream())]);

    public void Dispose() => Directory.Delete(_dir, true);

    private string In(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Scratch()
    {
        File.Copy(In("hii-export.bin"), "/tmp/fw/hii-export.bin", true);
        Sta(() =>
        {
            using var form = new Form { Size = new Size(1200, 800) };
            var view = new RetroSetupView(null, false, false, true) { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            form.Show();
            view.LoadSource(In("hii-export.bin"));
            Application.DoEvents();
            File.WriteAllText("/tmp/fw/screen.txt", Screen(view));
        });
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
