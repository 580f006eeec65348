/*
 * Opens a visible window for one address, or the MainForm when the address is "@main", and
 * navigates a NativeNamespaceView there once the window is shown. Ten seconds later it logs the
 * view's item count and the class and text of each descendant window. It then saves a screenshot
 * to output plus ".png" and closes the form, which ends Application.Run. The log flushes after
 * every line, so entries written before a crash or hang stay in the file.
 */
namespace RENDAREN.Windows;

using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class TaskPageProbe
{
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumWindow callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder value, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder value, int count);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint window, nint dc, uint flags);
    private delegate bool EnumWindow(nint window, nint data);
    internal static void Run(string output, string address)
    {
        using var log = new System.IO.StreamWriter(output, false, Encoding.UTF8){AutoFlush=true};
        var main = address == "@main";
        using var form = main ? (Form)new MainForm() : new Form{Text="Native Task Page Probe",Size=new System.Drawing.Size(1100,760),StartPosition=FormStartPosition.CenterScreen};
        using var view = new NativeNamespaceView{Dock=DockStyle.Fill,Trace=value=>log.WriteLine(value)};
        // In "@main" mode the view is neither added to the form nor navigated; only the timed dump
        // runs.
        if (!main) form.Controls.Add(view);
        view.NavigationCompleted += (_,_) => log.WriteLine("NavigationComplete: " + view.CurrentAddress);
        view.NavigationFailed += (_,_) => log.WriteLine("NavigationFailed");
        using var timer = new System.Windows.Forms.Timer{Interval=10000};
        timer.Tick += (_,_) =>
        {
            // The timer is stopped first so the dump runs only once.
            timer.Stop();
            log.WriteLine("View items: " + view.GetViewItemCount());
            // The callback returns true to continue the enumeration. Class name and window text
            // are truncated to the 512-character buffers.
            EnumChildWindows(form.Handle, (window,_) =>
            {
                var className=new StringBuilder(512); var text=new StringBuilder(512);
                GetClassName(window,className,className.Capacity); GetWindowText(window,text,text.Capacity);
                log.WriteLine($"HWND {window:X}: {className} / {text}"); return true; },0);
            using var image=new System.Drawing.Bitmap(form.Width,form.Height);
            using var graphics=System.Drawing.Graphics.FromImage(image);
            // PrintWindow draws the form into the bitmap through its device context, using flag
            // value 2. The DC is released in finally so the Graphics stays usable.
            var dc=graphics.GetHdc(); try { PrintWindow(form.Handle,dc,2); } finally { graphics.ReleaseHdc(dc); }
            image.Save(output+".png"); form.Close();
        };
        form.Shown += (_,_) =>
        {
            log.WriteLine("HOST: " + form.Handle);
            // A navigation error closes the form at once and sets exit code 1; no screenshot is
            // taken.
            try { if (!main) view.Navigate(address); timer.Start(); }
            catch (System.Exception exception) { log.WriteLine(exception); form.Close(); Environment.ExitCode=1; }
        };
        Application.Run(form);
    }
}
