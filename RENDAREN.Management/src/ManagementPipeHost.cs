/*
 * Serves the management pipe one connection at a time. Each pass creates a fresh single-instance
 * pipe, waits for a client, reads one request, identifies the caller by impersonation and by
 * session, and hands the request to the engine before writing the reply. Failures end only that
 * connection and the loop goes on until the stop token fires.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace RENDAREN.Management;

/// <summary>The service's end of the <see cref="ManagementProtocol.PipeName"/> pipe: answers
/// status, unlock, lock and import for the signed-in session that asks. Windows only: the pipe's
/// access list and the caller's session come from Windows.</summary>
public sealed class ManagementPipeHost(ManagementEngine engine)
{
    public async Task ListenAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Protocol, IO, format and timeout errors drop the current client without a reply and
            // go back to waiting.
            try
            {
                using var pipe = new NamedPipeServerStream(ManagementProtocol.PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, PipeAcl());
                await pipe.WaitForConnectionAsync(stop);
                using var call = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // Receive and send together get ten seconds, so a stalled client cannot hold the
                // single pipe instance.
                call.CancelAfter(TimeSpan.FromSeconds(10));
                var request = await ManagementProtocol.ReceiveAsync<ManagementRequest>(pipe, call.Token);
                var (session, user, administrator) = Caller(pipe);
                await ManagementProtocol.SendAsync(pipe, Handle(request, session, user, administrator), call.Token);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException
                or OperationCanceledException or UnauthorizedAccessException or FormatException) { }
        }
    }

    /// <summary>
    /// Any operation other than unlock, lock or import is answered with the status. A null code is
    /// passed as empty. A malformed base64 file throws FormatException, which the listen loop
    /// treats as a dropped connection.
    /// </summary>
    internal ManagementResponse Handle(ManagementRequest request, ManagementSession session, string user, bool administrator)
    {
        switch (request.Operation)
        {
            case "unlock":
                var unlock = engine.Unlock(session, user, request.Code ?? "");
                return new(unlock.Status, Unlock: unlock.Outcome);
            case "lock":
                return new(engine.Lock(session, user));
            case "import":
                var import = engine.Import(session, user, administrator, Convert.FromBase64String(request.File ?? ""), request.Password);
                return new(import.Status, Import: import.Outcome);
            default:
                return new(engine.Status(session));
        }
    }

    /// <summary>
    /// Inherited rules are removed. Network logons are denied outright, local system gets full
    /// control, and signed-in users may only read and write.
    /// </summary>
    static PipeSecurity PipeAcl()
    {
        var acl = new PipeSecurity();
        acl.SetAccessRuleProtection(true, false);
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return acl;
    }

    // The grant belongs to the caller's session and sign-in, so a later sign-in in the same session starts locked.
    static (ManagementSession Session, string User, bool Administrator) Caller(NamedPipeServerStream pipe)
    {
        var user = "";
        var administrator = false;
        // Impersonates the client to read its account name and whether it is in the administrators
        // role.
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            user = identity.Name;
            administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        });
        // If the session can't be resolved, the call throws, and the listen loop drops the
        // connection unanswered.
        if (!GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var id)
            || !WTSQuerySessionInformationW(IntPtr.Zero, id, WtsSessionInfo, out var info, out _))
            throw new UnauthorizedAccessException("The caller's session is unknown.");
        // The session is identified by its id together with its logon time, and the buffer WTS
        // allocated is always freed.
        try { return (new ManagementSession((int)id, Marshal.ReadInt64(info, LogonTimeOffset)), user, administrator); }
        finally { WTSFreeMemory(info); }
    }

    const int WtsSessionInfo = 24;
    const int LogonTimeOffset = 200; // WTSINFOW.LogonTime

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientSessionId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint sessionId);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);
}
