/*
 * Installs Harmony patches around Bolt command reading and execution, then passes the decoded
 * command metadata to subscribers of Received and Executed. When the receive guard is ready, it
 * also lets ChannelReceiving subscribers inspect or reject a command channel packet before Bolt
 * reads it. InstallHarmonyPatches makes one attempt per process, records the outcome in a shared
 * state that is also published as a service, and undoes its patches if any step throws. Every
 * patch method checks that state, thread-static reentrancy flags and Harmony's __runOriginal, so a
 * prefix that skipped the native method also suppresses observation.
 */
using System;
using System.Reflection;
using System.Threading;
using Bolt;
using Dortelio.Loader;
using HarmonyLib;

namespace Dortelio.Sons
{
    /// <summary>Observation-only registration state for SDK-owned Bolt entity hooks.</summary>
    public sealed record BoltEntityHookState(BoltEntityHookStatus Status, string Detail);

    /// <summary>Point-in-time native fields. Reference identity is intentionally not exposed.</summary>
    public sealed record BoltEntitySnapshot(
        ulong NetworkId,
        int PrefabId,
        bool IsOwner,
        bool HasControl,
        bool IsAttached,
        uint? ControllerConnectionId,
        uint? SourceConnectionId);

    /// <summary>
    /// Describes one entity operation: its before and after snapshots, its nesting depth, an
    /// optional ParentOperation name, the outcome, the DetachReturned flag and the type name of any
    /// exception thrown.
    /// </summary>
    public sealed record BoltEntityChange(
        string Operation,
        int NestingDepth,
        string? ParentOperation,
        BoltEntityOutcome Outcome,
        BoltEntitySnapshot Before,
        BoltEntitySnapshot After,
        bool DetachReturned,
        string? ExceptionType);

    /// <summary>
    /// Observes Bolt command traffic and executed command metadata only.
    /// This is not the individual-command rejection boundary: Bolt.EntityChannel.CommandChannel
    /// predecodes the entire packet before it reaches either of these point-in-time hooks.
    /// </summary>
    public static class BoltCommands
    {
        /// <summary>
        /// Key under which SetState publishes each new state record through Modding.SetService.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.boltCommands";
        /// <summary>
        /// Latch set through Interlocked.Exchange, so only the first InstallHarmonyPatches call
        /// does any work; later calls return even when that first attempt failed.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// Set to 1 only after all three channel prefixes are patched. It is not cleared on
        /// failure, but CanRejectAndDisconnect still reads false then because State is no longer
        /// Installed.
        /// </summary>
        private static int _admissionInstalled;
        /// <summary>
        /// Latch that limits ReportFailure to one log line per process.
        /// </summary>
        private static int _reportedFailure;
        /// <summary>
        /// Latch that limits ReportAdmissionFailure to one log line per process.
        /// </summary>
        private static int _reportedAdmissionFailure;
        /// <summary>
        /// The reentrancy flags are per thread, so a callback re-entering on one thread is
        /// suppressed without blocking work on other threads.
        /// </summary>
        [ThreadStatic] private static bool _receiving;
        [ThreadStatic] private static bool _executing;
        [ThreadStatic] private static bool _admittingChannel;
        /// <summary>
        /// Starting state until InstallHarmonyPatches replaces it through SetState.
        /// </summary>
        private static BoltCommandHookState _state = new(
            BoltEventHookStatus.NotAttempted,
            "Command framework hooks have not been registered.");

        /// <summary>
        /// Server-side predecode admission callback. While subscribed and after startup
        /// installation with a ready receive guard, Dortelio patches
        /// EntityChannel.CommandChannel.Read and its ReadResult/ReadInput sections so that
        /// subscribers see each command channel packet immediately before Bolt decodes it.
        /// A rejected request skips the native read; a request that no longer matches the
        /// current receive context is aborted through <see cref="BoltCommandChannelRequest.TryAbortReceive"/>.
        /// Requests must not be retained after the callback returns.
        /// </summary>
        public static event Action<BoltCommandChannelRequest>? ChannelReceiving;

        /// <summary>
        /// True only when at least one ChannelReceiving handler exists and the admission path can
        /// actually abort a receive.
        /// </summary>
        internal static bool HasAdmissionSubscribers =>
            ChannelReceiving != null && CanRejectAndDisconnect;

        /// <summary>Whether the predecode channel admission hook is installed and the receive guard is ready.</summary>
        public static bool CanRejectAndDisconnect =>
            State.Status == BoltEventHookStatus.Installed &&
            Volatile.Read(ref _admissionInstalled) != 0 &&
            BoltReceiveGuard.IsReady;

        /// <summary>Command header/metadata observed in a successfully decoded frame.</summary>
        public static event Action<BoltCommandReceived>? Received;

        /// <summary>Command metadata observed on an entity that is listening for execution callbacks.</summary>
        public static event Action<BoltCommandExecuted>? Executed;

        /// <summary>
        /// Volatile.Read lets any thread see the latest record written by SetState without locking.
        /// </summary>
        public static BoltCommandHookState State => Volatile.Read(ref _state);

        internal static void InstallHarmonyPatches(
            HarmonySupportSnapshot? support,
            Action<string>? warning)
        {
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            {
                return;
            }

            HarmonyLib.Harmony? harmony = null;
            try
            {
                // Without a usable Harmony snapshot or a recognized build, nothing is patched and
                // the state records Disabled.
                if (support == null || !support.SafeForHarmonyPatches ||
                    !GameBuild.SupportsServerCore)
                {
                    SetState(
                        BoltEventHookStatus.Disabled,
                        "Command framework hooks require safe Harmony support and a recognized game build.");
                    return;
                }

                // Every observation target is resolved before the Harmony instance exists, so a
                // missing or unsupported method throws before anything is patched.
                var commandParameters = new[] { typeof(BoltConnection), typeof(UdpKit.UdpPacket) };
                var readInput = Target(typeof(Bolt.Command), "ReadInput", commandParameters);
                var readResult = Target(typeof(Bolt.Command), "ReadResult", commandParameters);
                var execute = Target(
                    typeof(Bolt.Entity),
                    "ExecuteCommand",
                    new[] { typeof(Bolt.Command), typeof(bool) });

                harmony = new HarmonyLib.Harmony(
                    "com.solmerel.sotf.endnightloader.sons-bolt-commands");
                // The guard is installed first because the channel prefixes rely on it to abort
                // packets. If it is not ready, admission is skipped but observation is still
                // installed.
                BoltReceiveGuard.Install(support, warning);
                if (BoltReceiveGuard.IsReady)
                {
                    var channel = typeof(EntityChannel.CommandChannel);
                    var readParameters = new[] { typeof(Bolt.Packet) };
                    // In Harmony, priority 0 runs after other prefixes, so this prefix sees their
                    // __runOriginal decision. The section prefixes use priority 800 to run before
                    // other prefixes.
                    harmony.Patch(
                        Target(channel, "Read", readParameters),
                        prefix: Hook(nameof(BeforeChannelRead), 0));
                    harmony.Patch(
                        Target(channel, "ReadResult", readParameters),
                        prefix: Hook(nameof(BeforeChannelSection), 800));
                    harmony.Patch(
                        Target(channel, "ReadInput", readParameters),
                        prefix: Hook(nameof(BeforeChannelSection), 800));
                    // Written only after all three channel patches succeed, so a partial patch
                    // never reports admission as available.
                    Volatile.Write(ref _admissionInstalled, 1);
                }
                harmony.Patch(
                    readInput,
                    postfix: Hook(nameof(AfterReadInput), 800));
                harmony.Patch(
                    readResult,
                    postfix: Hook(nameof(AfterReadResult), 800));
                harmony.Patch(
                    execute,
                    prefix: Hook(nameof(BeforeExecute), 0),
                    postfix: Hook(nameof(AfterExecute), 800));

                // The state is set to Installed even without admission; in that case
                // CanRejectAndDisconnect stays false.
                SetState(
                    BoltEventHookStatus.Installed,
                    "Command framework hooks registered. Predecode channel rejection requires the " +
                    "receive guard and disconnects; no per-command denial. The current game has no " +
                    "concrete Bolt.Command subclasses and does not route CommandChannel. Receipt is " +
                    "not admission; live traffic is unverified.");
            }
            catch (Exception error)
            {
                // State changes to Failed before unpatching, so any patch that is still attached
                // sees a non-Installed state and stays inert. If Harmony was never created, there
                // is nothing to roll back.
                SetState(
                    BoltEventHookStatus.Failed,
                    "Command framework registration failed; callbacks are inactive.");
                // UnpatchSelf removes only the patches registered under this Harmony id.
                try { harmony?.UnpatchSelf(); }
                catch (Exception rollbackError)
                {
                    SetState(
                        BoltEventHookStatus.Failed,
                        "Command framework registration and rollback failed; callbacks are inactive, native patch state is uncertain.");
                    // A rollback failure overwrites the state detail, because the native patch
                    // state can no longer be known.
                    Warn(warning, "Command framework rollback failed: " + rollbackError);
                }
                Warn(warning, "Command framework registration failed: " + error);
            }
        }

        /// <summary>
        /// DeclaredMethod matches only methods declared on the type itself. Static or non-void
        /// targets are refused because the hooks are written for instance void methods.
        /// </summary>
        private static MethodInfo Target(
            Type type,
            string name,
            Type[] parameters)
        {
            var method = HarmonyLib.AccessTools.DeclaredMethod(type, name, parameters)
                ?? throw new MissingMethodException(type.FullName, name);
            if (method.IsStatic || method.ReturnType != typeof(void))
            {
                throw new InvalidOperationException(
                    "Unsupported command hook signature: " + method);
            }
            return method;
        }

        /// <summary>
        /// Binds a private static method of this class as a patch with the given Harmony priority.
        /// </summary>
        private static HarmonyLib.HarmonyMethod Hook(string name, int priority)
        {
            return new HarmonyLib.HarmonyMethod(typeof(BoltCommands), name)
            {
                priority = priority
            };
        }

        /// <summary>
        /// Returning false skips CommandChannel.Read. The packet passes through untouched when
        /// there are no subscribers, the process is not a running server, there is no connection,
        /// or the guard cannot abort this packet. Handlers run in order with a context check after
        /// each; for example, if the second of three handlers rejects, the third never runs and
        /// Read is skipped.
        /// </summary>
        private static bool BeforeChannelRead(
            EntityChannel.CommandChannel __instance,
            Bolt.Packet __0,
            bool __runOriginal)
        {
            // Honors an earlier prefix that already skipped the read, and any packet the guard has
            // already aborted.
            if (!__runOriginal || BoltReceiveGuard.IsAborted(__0))
            {
                return false;
            }

            // Copies the delegate to a local, so an unsubscribe during the loop cannot null it
            // mid-use.
            var subscribers = ChannelReceiving;
            if (subscribers == null || !CanRejectAndDisconnect)
            {
                return true;
            }

            BoltConnection? connection = null;
            BoltCommandChannelRequest? request = null;
            var claimed = false;
            try
            {
                if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                {
                    return true;
                }
                connection = __instance?._cn;
                if (connection == null || !BoltReceiveGuard.CanAbort(__0, connection))
                {
                    return true;
                }
                // A nested Read on the same thread during admission is aborted instead of being
                // admitted unseen; if the abort is not accepted, the read runs.
                if (_admittingChannel)
                {
                    return !BoltReceiveGuard.TryAbort(__0, connection);
                }
                // claimed records that this call set the flag, so finally clears it only for the
                // call that owns it.
                _admittingChannel = claimed = true;
                request = new BoltCommandChannelRequest(__instance, __0, connection);
                if (!request.MatchesCurrentContext())
                {
                    return !request.TryAbortReceive();
                }
                // Handlers are called one at a time, so rejection and context are checked between
                // them. Unlike the observation hooks, a throwing handler is not isolated and falls
                // into the catch below.
                foreach (var handler in Delegate.EnumerateInvocationList(subscribers))
                {
                    handler(request);
                    if (request.IsRejected)
                    {
                        return false;
                    }
                    if (!request.MatchesCurrentContext())
                    {
                        return !request.TryAbortReceive();
                    }
                }
                return true;
            }
            catch (Exception error)
            {
                // Recovery order is: honor a rejection already made, else abort through the
                // request, else abort through the guard. With no connection, the read runs.
                ReportAdmissionFailure(error);
                if (request?.IsRejected == true)
                {
                    return false;
                }
                if (request != null)
                {
                    return !request.TryAbortReceive();
                }
                return connection == null || !BoltReceiveGuard.TryAbort(__0, connection);
            }
            finally
            {
                // Closing in finally makes the request unusable after the callback, whichever path
                // returned.
                request?.Close();
                if (claimed)
                {
                    _admittingChannel = false;
                }
            }
        }

        /// <summary>
        /// Skips the ReadResult and ReadInput sections once the guard has aborted the packet.
        /// Priority 800 puts this check ahead of other prefixes.
        /// </summary>
        private static bool BeforeChannelSection(Bolt.Packet __0, bool __runOriginal)
        {
            return __runOriginal && !BoltReceiveGuard.IsAborted(__0);
        }

        /// <summary>
        /// __runOriginal in a postfix tells whether the native read actually ran; ObserveReceived
        /// ignores reads that were skipped.
        /// </summary>
        private static void AfterReadInput(
            Bolt.Command __instance,
            BoltConnection __0,
            bool __runOriginal)
        {
            ObserveReceived(__instance, __0, BoltCommandReadKind.Input, __runOriginal);
        }

        private static void AfterReadResult(
            Bolt.Command __instance,
            BoltConnection __0,
            bool __runOriginal)
        {
            ObserveReceived(__instance, __0, BoltCommandReadKind.Result, __runOriginal);
        }

        /// <summary>
        /// Returns early when there are no subscribers, on reentry, when the original was skipped,
        /// or when hooks are not Installed. Each handler is wrapped separately, so one failure does
        /// not stop the rest.
        /// </summary>
        private static void ObserveReceived(
            Bolt.Command command,
            BoltConnection? connection,
            BoltCommandReadKind kind,
            bool ranOriginal)
        {
            var subscribers = Received;
            if (subscribers == null || _receiving || !ranOriginal ||
                State.Status != BoltEventHookStatus.Installed)
            {
                return;
            }

            // Set before building the snapshot, so a handler that triggers another read on this
            // thread is not observed recursively.
            _receiving = true;
            try
            {
                var observation = new BoltCommandReceived(
                    kind,
                    connection?.ConnectionId,
                    Capture(command));
                foreach (var handler in Delegate.EnumerateInvocationList(subscribers))
                {
                    try { handler(observation); }
                    catch (Exception error) { ReportFailure(error); }
                }
            }
            catch (Exception error) { ReportFailure(error); }
            finally { _receiving = false; }
        }

        /// <summary>
        /// Captures IsFirstExecution before the native call so the postfix reports the value as it
        /// was on entry. It also captures the handler list, so the postfix notifies the subscribers
        /// present at entry.
        /// </summary>
        private static void BeforeExecute(
            Bolt.Command __0,
            bool __runOriginal,
            out ExecutionObservation __state)
        {
            // A default state leaves Handlers null, which makes AfterExecute return at once.
            __state = default;
            var subscribers = Executed;
            if (subscribers == null || _executing || !__runOriginal ||
                State.Status != BoltEventHookStatus.Installed)
            {
                return;
            }

            _executing = true;
            try
            {
                __state = new ExecutionObservation
                {
                    IsFirstExecutionBeforeCall = __0.IsFirstExecution,
                    Handlers = subscribers
                };
            }
            catch (Exception error)
            {
                ReportFailure(error);
            }
            finally
            {
                _executing = false;
            }
        }

        /// <summary>
        /// Notifies the handlers captured by the prefix, but also requires Executed to be non-null
        /// now, so removing every subscriber mid-call suppresses the report. __1 is the bool
        /// argument passed to ExecuteCommand, forwarded unchanged.
        /// </summary>
        private static void AfterExecute(
            Bolt.Entity __instance,
            Bolt.Command __0,
            bool __1,
            bool __runOriginal,
            ExecutionObservation __state)
        {
            if (__state.Handlers == null || Executed == null || _executing ||
                !__runOriginal || State.Status != BoltEventHookStatus.Installed)
            {
                return;
            }

            _executing = true;
            try
            {
                var observation = new BoltCommandExecuted(
                    Capture(__0),
                    __1,
                    __state.IsFirstExecutionBeforeCall,
                    __instance.NetworkId.PackedValue,
                    __instance.Controller?.ConnectionId,
                    __instance.Source?.ConnectionId);
                foreach (var handler in Delegate.EnumerateInvocationList(__state.Handlers))
                {
                    try { handler(observation); }
                    catch (Exception error) { ReportFailure(error); }
                }
            }
            catch (Exception error) { ReportFailure(error); }
            finally { _executing = false; }
        }

        /// <summary>
        /// Casts Meta to NetworkObj_Meta and reads the server-frame backing field directly. A
        /// failed cast throws into the callers' catch blocks, which report it.
        /// </summary>
        private static BoltCommandSnapshot Capture(Bolt.Command command)
        {
            var meta = (Bolt.NetworkObj_Meta)command.Meta;
            return new BoltCommandSnapshot(
                meta.TypeId.Value,
                command.Sequence,
                command._ServerFrame_k__BackingField);
        }

        /// <summary>
        /// The field is written before the service is published, so a publishing failure is
        /// reported while the new state still takes effect.
        /// </summary>
        private static void SetState(
            BoltEventHookStatus status,
            string detail)
        {
            var state = new BoltCommandHookState(status, detail);
            Volatile.Write(ref _state, state);
            try { Modding.SetService(ServiceKey, state); }
            catch (Exception error) { ReportFailure(error); }
        }

        /// <summary>
        /// Swallows any exception from the warning callback, so the rollback path in
        /// InstallHarmonyPatches cannot throw from here.
        /// </summary>
        private static void Warn(Action<string>? warning, string message)
        {
            try { warning?.Invoke(message); }
            catch (Exception) { }
        }

        /// <summary>
        /// Logs only the exception type name, and only for the first observation failure; later
        /// failures are dropped silently.
        /// </summary>
        private static void ReportFailure(Exception error)
        {
            if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            {
                return;
            }
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Command observation failed (" + error.GetType().FullName +
                    "). Native work is unchanged; further observation failures will not be logged.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Logs only once for all admission failures, independently of the observation latch.
        /// </summary>
        private static void ReportAdmissionFailure(Exception error)
        {
            if (Interlocked.Exchange(ref _reportedAdmissionFailure, 1) != 0)
            {
                return;
            }
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Command channel admission failed (" + error.GetType().FullName +
                    "). Rejection requires an accepted receive-guard abort; further admission failures will not be logged.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Carried from BeforeExecute to AfterExecute through Harmony's __state for the same
        /// ExecuteCommand call.
        /// </summary>
        private struct ExecutionObservation
        {
            internal Action<BoltCommandExecuted>? Handlers;
            internal bool IsFirstExecutionBeforeCall;
        }
    }
}
