/*
 * Starts the vendor helper with its settings as command-line arguments and reads its standard
 * output until a READY line arrives. A fresh inbound pipe server is created first and its name is
 * passed with --pipe, so the session can listen for NAVIGATE lines while stdout is still being
 * read. VISUAL_RENDER lines seen before READY are kept on the session, and other lines are
 * skipped.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using RENDAREN.Devices;

namespace RENDAREN.VendorHost.Runtime;

/// <summary>Starts the vendor helper (RENDAREN.VendorHost.Legacy) for one device and waits for its READY line.</summary>
public sealed class LegacyVendorHostLauncher(string executable)
{
    public async Task<VendorHostSession> LaunchAsync(string vendor, DeviceIdentity device, nint parent, int width, int height, CancellationToken cancellationToken)
    {
        if (!File.Exists(executable)) throw new FileNotFoundException("The vendor helper is not installed.", executable);
        // A new GUID for each launch keeps pipe names from colliding between helpers; the server
        // accepts a single client.
        var pipeName = "RENDAREN.VendorHost." + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // A missing vendor id falls back to 0x1532 and a missing product id to 0; the parent
        // handle is printed in hex, so 6699 becomes 0x1A2B.
        var arguments = string.Format(CultureInfo.InvariantCulture, "--vendor {0} --parent 0x{1:X} --vid 0x{2:X4} --pid 0x{3:X4} --width {4} --height {5} --pipe {6}",
            vendor, (long)parent, device.VendorId ?? 0x1532, device.ProductId ?? 0, width, height, pipeName);
        if (!string.IsNullOrWhiteSpace(device.SerialNumber)) arguments += " --serial \"" + device.SerialNumber + "\"";
        var process = new Process
        {
            StartInfo = new(executable, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            }
        };
        var session = new VendorHostSession(process, pipe);
        try
        {
            process.Start();
            // Stderr is drained in the background from the start, so the helper does not stall on
            // a full stderr pipe; its text is used only when no READY arrives.
            var errors = process.StandardError.ReadToEndAsync();
            session.Listen();
            // Cancelling disposes the session, which ends the helper and so ends the pending read.
            using (cancellationToken.Register(session.Dispose))
            {
                while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (VendorHostMessage.Parse(line) is not { } message) continue;
                    if (message.Kind == "VISUAL_RENDER") session.VisualRender = message;
                    else if (message.Kind == "READY")
                    {
                        session.Ready = message;
                        return session;
                    }
                }
            }
            // Stdout ended without READY: the last stderr line becomes the error message, or the
            // exit code when stderr was empty.
            cancellationToken.ThrowIfCancellationRequested();
            var error = (await errors.ConfigureAwait(false)).Trim();
            process.WaitForExit();
            throw new InvalidOperationException(error.Length > 0 ? error.Split('\n').Last().Trim()
                : string.Format(CultureInfo.InvariantCulture, "The vendor helper ended with code {0}.", process.ExitCode));
        }
        catch
        {
            // On any failure, including cancellation, the helper is stopped and the pipe closed
            // before the exception is rethrown.
            session.Dispose();
            throw;
        }
    }
}
