/*
 * Embeds the IIS management shell's main form as a borderless child window inside a parent window
 * whose handle arrives in the initial settings, then drives it with one JSON object per line read
 * from standard input. Run loads the management assembly from a given path, creates the shell
 * through reflection, restyles and reparents its form, and enters the WinForms loop. A thread-pool
 * task reads input and marshals each parsed message onto the UI thread with BeginInvoke, where
 * Command dispatches it. The form, parent handle, size and close flags live in static fields
 * shared by all methods, and every reply goes out through Program.Send.
 */
using System;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;

namespace RENDAREN.ServerManager.Host;

internal static class IisManagerHost {
  const int GWL_STYLE = -16;
  const int WS_CHILD = 0x40000000;
  const long WS_POPUP = 0x80000000;
  const long WS_CAPTION = 0x00C00000;
  const long WS_THICKFRAME = 0x00040000;
  const uint SWP_NOACTIVATE = 0x0010;
  const uint SWP_NOZORDER = 0x0004;
  /// <summary>
  /// Reflection needs private and static members of the shell, such as the _theApplication and
  /// _mainForm fields, so lookups include non-public and static members.
  /// </summary>
  const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

  static WinForms.Form? form;
  static IntPtr parent;
  static Size clientSize;
  static IisTheme? theme;
  /// <summary>
  /// Once set, the FormClosing handler stops cancelling, so the form can really close, and Command
  /// ignores further messages.
  /// </summary>
  static bool terminating;
  /// <summary>
  /// True only while a CanClose probe runs, so the FormClosing handler answers CanClose rather than
  /// CloseRequested.
  /// </summary>
  static bool checkingClose;
  static object? managementShell;

  [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
  [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr child);
  [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
  [DllImport("user32.dll")] static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
  [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
  [DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr window);

  [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);

  /// <summary>
  /// Because unhandled mode is CatchException, UI-thread exceptions reach ReportFault instead of
  /// ending the process. Parent, Palette and Assembly are required keys, and Fit later needs Width
  /// and Height.
  /// </summary>
  internal static int Run(Dictionary<string, object> initial) { WinForms.Application.EnableVisualStyles(); WinForms.Application.SetUnhandledExceptionMode(WinForms.UnhandledExceptionMode.CatchException); WinForms.Application.ThreadException += ReportFault; parent = new(Convert.ToInt64(initial["Parent"]));
    IisTheme.Dpi = (int)GetDpiForWindow(parent);
    IisTheme.SetPalette(HostPalette.Read((Dictionary<string, object>)initial["Palette"]));
    // If the runtime resolved the assembly somewhere other than the requested path (compared
    // ignoring case), hosting stops.
    var source = (string)initial["Assembly"]; var assembly = Assembly.LoadFrom(source); if (!string.Equals(assembly.Location, source, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("IIS management could not be loaded from the RENDAREN cache.");
    // Later requests for Microsoft.Web.Management with neutral culture and the same public key
    // token get the already loaded assembly. Any other request returns null, so normal resolution
    // continues.
    AppDomain.CurrentDomain.AssemblyResolve += (_, request) => { var name = new AssemblyName(request.Name); if (name.Name != "Microsoft.Web.Management" || !string.IsNullOrEmpty(name.CultureName) || !(name.GetPublicKeyToken() ?? []).SequenceEqual(assembly.GetName().GetPublicKeyToken())) return null; return assembly; };

    var channel = assembly.GetType("Microsoft.Web.Management.Client.ManagementChannel", true)!;
    // With remoting disabled and no administrator role, it reports AdministratorRequired and
    // returns 0 without creating the shell.
    if ((bool)channel.GetProperty("RemotingEnabled", Any)!.GetValue(null)! is false && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { Program.Send("AdministratorRequired"); return 0; }
    var shellType = assembly.GetType("Microsoft.Web.Management.Host.Shell.ShellApplication", true)!;
    var application = Activator.CreateInstance(assembly.GetType("Microsoft.Web.Management.Host.Shell.WebMgrShellApplication", true)!, true)!;
    managementShell = application;
    // The shell's static application field must point at this instance before Initialize. The
    // finally block clears it again.
    shellType.GetField("_theApplication", Any)!.SetValue(null, application);
    try {
      Invoke(application, "Initialize", false, false);
      form = (WinForms.Form)shellType.GetField("_mainForm", Any)!.GetValue(application)!;
      parent = new(Convert.ToInt64(initial["Parent"]));
      form.WindowState = WinForms.FormWindowState.Normal;
      form.FormBorderStyle = WinForms.FormBorderStyle.None;
      form.ShowInTaskbar = false;
      form.StartPosition = WinForms.FormStartPosition.Manual;
      theme = new IisTheme(form);
      // Reading Handle creates the window. WS_CHILD is added and the popup, caption and
      // thick-frame bits are removed before SetParent, so the form acts as a child inside the
      // parent's client area.
      var handle = form.Handle; SetWindowLongPtr(handle, GWL_STYLE, new((((long)GetWindowLongPtr(handle, GWL_STYLE))|WS_CHILD)&~(WS_POPUP|WS_CAPTION|WS_THICKFRAME))); SetParent(handle, parent);
      if (GetParent(handle) != parent) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      Fit(initial);
      // Every close attempt outside termination is cancelled and only reported. ready is false if
      // an earlier handler already cancelled. During a probe the answer is CanClose or
      // CloseDenied; otherwise a user close becomes CloseRequested.
      form.FormClosing += (_, event_) => { if (terminating) return; var ready = !event_.Cancel; event_.Cancel = true; Program.Send(checkingClose ? (ready ? "CanClose" : "CloseDenied") : (ready ? "CloseRequested" : "CloseDenied")); };
      // Ready carries the handle and is posted to run after the Shown processing completes.
      form.Shown += (_, _) => form.BeginInvoke((Action)(() => Program.Send("Ready", handle)));
      WinForms.Application.ThreadException += ReportFault;
      _ = Task.Run(ReadCommands);
      WinForms.Application.Run(form);
      return 0;
    } finally { theme?.Dispose(); Invoke(application, "Close"); shellType.GetField("_theApplication", Any)!.SetValue(null, null); }
  }

  static void ReportFault(object sender, System.Threading.ThreadExceptionEventArgs event_) => Program.Send("Fault", 0, event_.Exception.ToString());
  /// <summary>
  /// Searches from the runtime type up through base types for a method of that name. An invocation
  /// wrapper is unwrapped, and the inner exception is rethrown with its original stack trace; the
  /// trailing throw is unreachable.
  /// </summary>
  static object? Invoke(object target, string method, params object?[] arguments) { var type = target.GetType(); MethodInfo? value = null; for (; type != null && value == null; type = type.BaseType) value = type.GetMethod(method, Any); try { return (value ?? throw new MissingMethodException(method)).Invoke(target, arguments); } catch (TargetInvocationException error) when (error.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; } }

  /// <summary>
  /// A null line means input was closed, which triggers a terminating close on the UI thread. A
  /// line that fails to parse is reported as Error, and reading continues.
  /// </summary>
  static async Task ReadCommands() { while (true) { var line = await Console.In.ReadLineAsync(); if (line == null) { form?.BeginInvoke((Action)(() => { terminating = true; theme?.Dispose(); form.Close(); })); break; } try { var message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line); form.BeginInvoke((Action)(() => Command(message))); } catch (Exception error) { Program.Send("Error", 0, error.ToString()); } } }

  static void Command(Dictionary<string, object> message) {
    // Messages queued before shutdown can arrive after the form is gone; those are dropped.
    if (terminating || form == null || form.IsDisposed || form.Disposing) return;
    try { switch ((string)message["Command"]) {
      case "Bounds": Fit(message); break;
      case "Visible": if ((bool)message["Visible"]){ if (!form.Visible) form.Show(); ResizeChild(); } else form.Hide(); break;
      case "Theme": IisTheme.SetPalette(HostPalette.Read((Dictionary<string, object>)message["Palette"])); theme!.Apply(); Program.Send("ThemeApplied"); break;
      case "Focus": SetFocus(form.Handle); break;
      // Any other visible form, such as an open dialog, refuses the close. Otherwise Close runs
      // FormClosing with checkingClose set, which cancels the close and sends the answer.
      case "CanClose": if (WinForms.Application.OpenForms.Cast<WinForms.Form>().Any(f => f != form && f.Visible)) Program.Send("CloseDenied"); else { checkingClose = true; try { form.Close(); } finally { checkingClose = false; } } break;
      case "Exit": terminating = true; theme?.Dispose(); form.Close(); break;
      case "Capture": using (var bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save((string)message["Path"]); } Program.Send("Captured"); break;
      case "Inspect": Program.Send("ToolPolicy", 0, new JavaScriptSerializer().Serialize(new { Type = form.GetType().FullName, Controls = IisTheme.Describe(form) })); break;
      // Opens the first top-level menu and highlights its first enabled, non-separator entry
      // before capturing the drop-down. If none is found, First throws and the error is reported.
      case "CaptureMenu": var menu = Descendants(form).OfType<WinForms.MenuStrip>().First().Items.OfType<WinForms.ToolStripMenuItem>().First(); menu.ShowDropDown(); menu.DropDownItems.Cast<WinForms.ToolStripItem>().First(i => i.Enabled && i is not WinForms.ToolStripSeparator).Select(); Capture(menu.DropDown, (string)message["Path"]); menu.HideDropDown(); Program.Send("Captured"); break;
      case "CaptureServerDialog": PreviewConnection((string)message["Path"]); break;
    } } catch (Exception error) { Program.Send("Error", 0, error.ToString()); }
  }

  /// <summary>
  /// Pre-order, depth-first list of the control followed by all of its nested children.
  /// </summary>
  static IEnumerable<WinForms.Control> Descendants(WinForms.Control root) => [root, ..root.Controls.Cast<WinForms.Control>().SelectMany(Descendants)];

  static void Capture(WinForms.Control control, string path) { using var bitmap = new Bitmap(control.Width, control.Height); control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(path); }

  /// <summary>
  /// The timer starts before OpenConnection, which may show a dialog and block; ticks then poll
  /// every 300 ms for it. It gives up on the 31st empty tick, about 9.3 seconds.
  /// </summary>
  static void PreviewConnection(string path) {
    using var timer = new WinForms.Timer { Interval = 300 };
    var ticks = 0;
    timer.Tick += (_, _) => {
      var dialog = WinForms.Application.OpenForms.Cast<WinForms.Form>().FirstOrDefault(f => f != form && f.Visible);
      if (dialog == null) { if (++ticks > 30) { timer.Stop(); Program.Send("Error", 0, "The IIS connection dialog did not open."); } return; }
      // The theme is applied again so the dialog is drawn with the current palette. Cancelling or
      // closing the dialog lets OpenConnection return.
      timer.Stop(); theme!.Apply(); Capture(dialog, path);
      if (dialog.CancelButton != null) dialog.CancelButton.PerformClick(); else dialog.Close();
      Program.Send("Captured");
    };
    timer.Start();
    var assembly = managementShell!.GetType().Assembly;
    var page = assembly.GetType("Microsoft.Web.Management.Host.UserInterface.StartPage", true)!;
    var scope = assembly.GetType("Microsoft.Web.Management.Server.ManagementScope", true)!;
    page.GetMethod("OpenConnection", Any)!.Invoke(null, [managementShell, Enum.Parse(scope, "Server")]);
  }

  /// <summary>
  /// Parent is optional and reparents only when it differs. Width and Height are required and
  /// clamped to at least 1, so a width of 0 becomes 1.
  /// </summary>
  static void Fit(Dictionary<string, object> values) {
    if (values.TryGetValue("Parent", out var value)) parent = new(Convert.ToInt64(value));
    if (GetParent(form!.Handle) != parent) SetParent(form.Handle, parent);
    clientSize = new(Math.Max(1, Convert.ToInt32(values["Width"])), Math.Max(1, Convert.ToInt32(values["Height"]))); ResizeChild();
  }
  /// <summary>
  /// Places the form at the parent's client origin with the stored size, without activating it or
  /// changing z-order. A failure throws, and a command reports it as Error.
  /// </summary>
  static void ResizeChild() { if (!SetWindowPos(form!.Handle, IntPtr.Zero, 0, 0, clientSize.Width, clientSize.Height, SWP_NOACTIVATE|SWP_NOZORDER)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
}
