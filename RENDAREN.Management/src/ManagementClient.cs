using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.IO.Pipes;

namespace RENDAREN.Management
{
    /// <summary>
    /// The program's side of the management policy: whether one is enforced at all and which
    /// parts it locks, asked of the service over its pipe.
    /// </summary>
    public static class ManagementClient
    {
        private static readonly TimeSpan CacheTime = TimeSpan.FromSeconds(3);

        /// <summary>
        /// How long a status without a service stays cached before the service is asked again.
        /// </summary>
        private static readonly TimeSpan CacheTimeWithoutService = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ExchangeTime = TimeSpan.FromSeconds(3);

        /// <summary>
        /// How often the status is checked for changes while anything listens.
        /// </summary>
        private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(15);
        private static readonly object gate = new();
        private static ManagementStatus cached;
        private static long cachedAt;
        private static EventHandler changed;
        private static Timer watcher;
        private static (bool Managed, bool Unavailable, bool Unlocked, DateTimeOffset? Until) seen;

        /// <summary>
        /// A change in what the policy would decide, announced by a periodic check that starts
        /// with the first listener, and by this program's own unlocks, locks and imports.
        /// </summary>
        public static event EventHandler Changed
        {
            add
            {
                lock (gate)
                {
                    changed += value;
                    watcher ??= new Timer(_ => Watch(), null, WatchInterval, WatchInterval);
                }
            }
            remove
            {
                lock (gate) changed -= value;
            }
        }

        /// <summary>
        /// Asks the service afresh and announces a change only when the answer differs from the
        /// last one seen.
        /// </summary>
        private static void Watch()
        {
            lock (gate)
            {
                if (changed == null) return;
            }
            var status = Status(true);
            var now = (status.Managed, status.Unavailable, status.IsUnlocked(DateTimeOffset.UtcNow), status.UnlockedUntilUtc);
            lock (gate)
            {
                if (now == seen) return;
                seen = now;
            }
            changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Whether this host is marked as managed now.
        /// </summary>
        public static bool IsManaged
        {
            get
            {
                try { return Marked(); }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    // A marker that cannot be read still counts as managed.
                    return true;
                }
            }
        }

        /// <summary>
        /// The policy's view of what is and is not allowed - the cached answer while it is still
        /// fresh, when "forceRefresh" is false.
        /// </summary>
        public static ManagementStatus Status(bool forceRefresh = false)
        {
            if (!IsManaged)
                return ManagementStatus.NotManaged;
            lock (gate)
                if (!forceRefresh && cached != null &&
                    Environment.TickCount64 - cachedAt <
                        (cached.Unavailable ? CacheTimeWithoutService : CacheTime).TotalMilliseconds)
                    return cached;
            var status = Ask(new ManagementRequest(1, "status", null, null, null))?.Status
                ?? ManagementStatus.NoService;
            return Remember(status);
        }

        /// <summary>Whether this program may do what "permission" names: while nothing locks it,
        /// or while an unlocking code holds and the service answers.</summary>
        public static bool IsAllowed(string permission)
        {
            var status = Status();
            return !status.IsLocked(permission) || (!status.Unavailable && status.IsUnlocked(DateTimeOffset.UtcNow));
        }

        public static UnlockResult Unlock(string code)
        {
            var response = Ask(new ManagementRequest(1, "unlock", code, null, null));
            if (response is null) return new UnlockResult(UnlockOutcome.ServiceUnavailable, Remember(ManagementStatus.NoService));
            var result = new UnlockResult(response.Unlock ?? UnlockOutcome.ServiceUnavailable, Remember(response.Status));
            if (result.Outcome == UnlockOutcome.Applied) changed?.Invoke(null, EventArgs.Empty);
            return result;
        }

        public static void Lock()
        {
            Remember(Ask(new ManagementRequest(1, "lock", null, null, null))?.Status
                ?? ManagementStatus.NoService);
            changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Hands a signed management file's bytes and its password to the service.
        /// </summary>
        public static ImportResult Import(byte[] file, string password)
        {
            var response = Ask(new ManagementRequest(
                1, "import", null, Convert.ToBase64String(file), password));
            if (response is null)
                return new ImportResult(ImportOutcome.ServiceUnavailable, Remember(ManagementStatus.NoService));
            var result = new ImportResult(response.Import ?? ImportOutcome.ServiceUnavailable,
                Remember(response.Status));
            if (result.Outcome is ImportOutcome.Applied or ImportOutcome.AlreadyApplied)
                changed?.Invoke(null, EventArgs.Empty);
            return result;
        }

        private static ManagementStatus Remember(ManagementStatus status)
        {
            lock (gate)
            {
                cached = status;
                cachedAt = Environment.TickCount64;
            }
            return status;
        }

        /// <summary>
        /// One exchange with the service; replaceable in tests.
        /// </summary>
        internal static Func<ManagementRequest, ManagementResponse> Exchange { get; set; } = OverPipe;
        internal static Func<bool> Marked { get; set; } = ManagementMachineStore.IsMarked;

        private static ManagementResponse Ask(ManagementRequest request)
        {
            // Any of these means no usable answer from the service.
            try { return Exchange(request); }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException
                or UnauthorizedAccessException or InvalidDataException or JsonException or AggregateException
                or PlatformNotSupportedException) // the pipe's owner cannot be checked (Mono)
            {
                return null;
            }
        }

        private static ManagementResponse OverPipe(ManagementRequest request)
        {
            return Task.Run(async () =>
            {
                using var stop = new CancellationTokenSource(ExchangeTime);
                var pipe = new NamedPipeClientStream(".", "RENDAREN.Management", PipeDirection.InOut,
                    PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
                try
                {
                    await pipe.ConnectAsync(stop.Token);
                    // Only a pipe owned by LocalSystem or the Administrators group is the
                    // service's; another account could have created one under the same name.
                    if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
                        || (!owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                            && !owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
                        throw new UnauthorizedAccessException("The management pipe does not belong to the RENDAREN service.");
                    await ManagementProtocol.SendAsync(pipe, request, stop.Token);
                    return await ManagementProtocol.ReceiveAsync<ManagementResponse>(pipe, stop.Token);
                }
                finally { await pipe.DisposeAsync(); }
            }).GetAwaiter().GetResult();
        }
    }
}
