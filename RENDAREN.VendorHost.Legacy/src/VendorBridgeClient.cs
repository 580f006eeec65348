/*
 * Writes messages from the helper to the App over an outbound named pipe, one UTF-8 line each.
 * Connect must come first: it opens the pipe and at once sends HELLO for the device.
 * SendNavigation then adds NAVIGATE lines, and Send appends the device's escaped fields to both.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace RENDAREN.VendorHost.Legacy
{
    // Pipe client back to the App: one line per message, "NAVIGATE|target=..|key=..|vid=..|pid=..|serial=..|name=..".
    internal sealed class VendorBridgeClient : IDisposable
    {
        private NamedPipeClientStream pipe;
        private StreamWriter writer;

        public void Connect(string pipeName, VendorDevice device)
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(5000);
            // No byte-order mark, and AutoFlush so each line reaches the App as soon as it is
            // written; lines end in a bare line feed.
            writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Send("HELLO", device);
        }

        public void SendNavigation(string target, VendorDevice device)
        {
            Send("NAVIGATE|target=" + Escape(target), device);
        }

        private void Send(string head, VendorDevice device)
        {
            // Before Connect, or after Dispose, messages are dropped without error.
            if (writer == null)
            {
                return;
            }

            try
            {
                // Ids are written as four uppercase hex digits with no prefix, so a VendorId of
                // 0x2A becomes 002A.
                writer.WriteLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0}|key={1}|vid={2:X4}|pid={3:X4}|serial={4}|name={5}",
                    head, Escape(device.StableKey), device.VendorId, device.ProductId,
                    Escape(device.SerialNumber), Escape(device.Name)));
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine("Bridge: " + ex.Message);
            }
        }

        private static string Escape(string value)
        {
            // A pipe character becomes %7C, which VendorHostMessage.Parse turns back; CR is
            // removed and LF becomes a space, so one value can neither split a field nor end the
            // line.
            return (value ?? string.Empty).Replace("|", "%7C").Replace("\r", string.Empty).Replace("\n", " ");
        }

        public void Dispose()
        {
            if (writer != null)
            {
                try { writer.Dispose(); } catch (IOException) { }
                writer = null;
            }

            if (pipe != null)
            {
                pipe.Dispose();
                pipe = null;
            }
        }
    }
}
