/*
 * Lets plugins watch, and optionally defer, search-party events that the game's world-event
 * manager is about to run from its queue on a multiplayer server. Harmony hooks on Update,
 * RunEventNow and RunEvent keep per-thread nesting depths and linked scope stacks, so BeforeRun
 * only treats a call as a candidate inside the Update that BeforeUpdate recorded for the same
 * manager. BeforeRun finds the one matching queued entry, raises Considering with an
 * NpcPartyRequest, and skips the native run if a handler deferred and CanDefer still agrees.
 * AfterRun then raises Attempted with the native result, and the finalizers unwind scopes and
 * depths even when the game throws.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons;

public static class ServerNpcParties
{
    /// <summary>
    /// FindQueued gives up on queues longer than 256 entries, and BeforeRun examines at most eight
    /// candidate runs per frame; later ones run natively with no events.
    /// </summary>
    private const int MaximumQueuedEvents = 256, CandidatesPerFrame = 8;
    /// <summary>
    /// A request may be deferred only while its queue age is below this; FindQueued already rejects
    /// any age above 1.5 hours.
    /// </summary>
    private const float ReleaseAgeHours = 1.25f;
    private static NpcPartyState _state = new(NpcPartyHookStatus.NotAttempted, "NPC party scheduling hooks have not been installed.");
    /// <summary>
    /// One-shot flags set through Interlocked.Exchange; _ownerThread is the managed thread that
    /// installed the hooks, and every later check compares against it.
    /// </summary>
    private static int _installationAttempted, _ownerThread, _reportedFailure;
    /// <summary>
    /// Thread-static nesting depths; each prefix returns its depth as __state so the matching
    /// finalizer can restore the exact level.
    /// </summary>
    [ThreadStatic] private static int _updateDepth, _directDepth, _runDepth;
    [ThreadStatic] private static UpdateScope? _scope;
    [ThreadStatic] private static RunScope? _run;
    /// <summary>
    /// True while handlers run; it stops nested hook calls from publishing again, and CanDefer
    /// requires it.
    /// </summary>
    [ThreadStatic] private static bool _publishing;
    public static NpcPartyState State => Volatile.Read(ref _state);
    /// <summary>
    /// Not thread-static; _candidates resets whenever Time.frameCount differs from _frame.
    /// </summary>
    private static int _frame = -1, _candidates;
    public static event Action<NpcPartyRequest>? Considering;
    public static event Action<NpcPartyAttempt>? Attempted;

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        { SetState(NpcPartyHookStatus.Disabled, support?.Detail ?? "Harmony support is unavailable."); return; }
        _ownerThread = Environment.CurrentManagedThreadId;
        SetState(NpcPartyHookStatus.Installing, "Registering queued NPC party scheduling hooks.");
        try
        {
            // A missing target throws here, before any patch is applied. If Patch fails partway,
            // the status stays Failed, and because the prefixes require Installed, any hooks
            // already applied stay inert.
            var update = AccessTools.Method(typeof(global::Sons.Characters.VailWorldEvents), "Update", Type.EmptyTypes) ?? throw new MissingMethodException(nameof(global::Sons.Characters.VailWorldEvents), "Update");
            var run = AccessTools.Method(typeof(global::Sons.Characters.VailWorldEvents), "RunEvent", new[] {
                typeof(global::Sons.Characters.VailWorldEventData.EventBase), typeof(float), typeof(int), typeof(Transform) })
                ?? throw new MissingMethodException(nameof(global::Sons.Characters.VailWorldEvents), "RunEvent");
            var direct = AccessTools.Method(typeof(global::Sons.Characters.VailWorldEvents), "RunEventNow", new[] { typeof(global::Sons.Characters.VailWorldEventData.EventBase) })
                ?? throw new MissingMethodException(nameof(global::Sons.Characters.VailWorldEvents), "RunEventNow");
            var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-npc-parties");
            // Priority.Last runs this prefix after other prefixes, so __runOriginal shows whether
            // one of them already skipped the call.
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(ServerNpcParties), nameof(BeforeUpdate)) { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(ServerNpcParties), nameof(FinishUpdate)));
            // The RunEventNow prefix ignores __runOriginal and always counts depth, so any
            // RunEvent nested inside RunEventNow is excluded from consideration.
            harmony.Patch(direct, prefix: new HarmonyMethod(typeof(ServerNpcParties), nameof(BeforeDirect)) { priority = 800 }, finalizer: new HarmonyMethod(typeof(ServerNpcParties), nameof(FinishDirect)));
            harmony.Patch(run, prefix: new HarmonyMethod(typeof(ServerNpcParties), nameof(BeforeRun)) { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(ServerNpcParties), nameof(AfterRun)) { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(ServerNpcParties), nameof(FinishRun)));
        }
        catch (Exception error) { SetState(NpcPartyHookStatus.Failed, "NPC party registration failed; partial hooks remain inactive."); addStartupWarning?.Invoke("NPC party scheduling hook failed: " + error); return; }
        SetState(NpcPartyHookStatus.Installed, "Queued search-party scheduling hooks registered. Native multiplayer behavior remains unqualified.");
    }

    /// <summary>
    /// Stack entries linked through Previous; Depth ties each entry to the _updateDepth value that
    /// pushed it.
    /// </summary>
    private sealed class UpdateScope { internal int Depth; internal UpdateScope? Previous; internal global::Sons.Characters.VailWorldEvents Manager = null!; internal global::Sons.Ai.Vail.VailWorldSimulation Simulation = null!; internal WorldRecordContext World = null!; }
    /// <summary>
    /// Pushed for every RunEvent call; Request and Skipped are set only when the call is published.
    /// </summary>
    private sealed class RunScope { internal int Depth; internal UpdateScope? Update; internal RunScope? Previous; internal global::Sons.Characters.VailWorldEventData.EventBase Event = null!; internal global::Sons.Characters.VailWorldEvents.QueuedEvent Queued = null!; internal float StartTime; internal int Day; internal NpcPartyRequest? Request; internal bool Skipped; }
    private static void BeforeUpdate(global::Sons.Characters.VailWorldEvents __instance, bool __runOriginal, out int __state)
    {
        // The depth is incremented before any early return, so FinishUpdate always has a positive
        // __state to restore from.
        __state = ++_updateDepth;
        if (!__runOriginal || _publishing || (Considering is null && Attempted is null) || State.Status != NpcPartyHookStatus.Installed) return;
        try
        {
            var simulation = global::Sons.Ai.Vail.VailWorldSimulation._instance;
            // A scope is pushed only on the owner thread of a running Bolt server, with a live
            // manager and simulation and a current world record.
            if (!OnServerThread() || !Live(__instance) || !Live(simulation) || !WorldRecords.TryGetCurrent(out var world, out _)) return;
            _scope = new UpdateScope { Depth = __state, Previous = _scope, Manager = __instance, Simulation = simulation, World = world };
        }
        catch (Exception error) { ReportFailure(error); }
    }
    private static Exception? FinishUpdate(Exception? __exception, int __state)
    {
        // A __state of zero means this prefix did not run. The top scope is popped only if this
        // depth pushed it, and the depth is set rather than decremented, so a mismatch corrects
        // itself.
        if (__state > 0) { if (_scope?.Depth == __state) _scope = _scope.Previous; _updateDepth = __state - 1; }
        return __exception;
    }
    private static void BeforeDirect(out int __state) => __state = ++_directDepth;
    private static Exception? FinishDirect(Exception? __exception, int __state) { if (__state > 0) _directDepth = __state - 1; return __exception; }
    private static bool BeforeRun(global::Sons.Characters.VailWorldEvents __instance, global::Sons.Characters.VailWorldEventData.EventBase __0, float __1,
        int __2, Transform __3, bool __runOriginal, ref bool __result, out RunScope __state)
    {
        // Every call pushes a scope, even ones that return immediately, so FinishRun always has
        // something to unwind.
        __state = new RunScope { Depth = ++_runDepth, Previous = _run }; _run = __state;
        // Only an outermost RunEvent outside RunEventNow, with no forced target Transform, and
        // while someone is subscribed, is considered.
        if (!__runOriginal || _runDepth != 1 || _directDepth != 0 || _publishing || State.Status != NpcPartyHookStatus.Installed ||
            __3 is not null || (Considering is null && Attempted is null)) return true;
        var scope = __state;
        try
        {
            // Checks that this call happens inside the current Update of the same manager, for a
            // live SearchPartyEvent with a finite start time and a non-negative day.
            if (_scope is not { } update || !Current(update) || !Same(update.Manager, __instance) || __0 is null || __0.WasCollected ||
                __0.TryCast<global::Sons.Characters.VailWorldEventData.SearchPartyEvent>() is null || !float.IsFinite(__1) || __2 < 0) return true;
            var frame = Time.frameCount;
            if (_frame != frame) { _frame = frame; _candidates = 0; }
            if (_candidates >= CandidatesPerFrame) return true;
            // The budget is spent before matching, so candidates that fail FindQueued still count:
            // with eight already counted, the ninth in that frame returns true at once.
            _candidates++;
            scope.Update = update; scope.Event = __0; scope.StartTime = __1; scope.Day = __2;
            if (!FindQueued(scope, out var queued, out var age)) return true;
            scope.Queued = queued;
            var request = new NpcPartyRequest(update.World, __2, age);
            scope.Request = request;
            _publishing = true;
            // Handlers run one at a time, and the first deferral stops the loop. A throwing
            // handler ends the loop too; the catch reports it and the run proceeds natively.
            foreach (Action<NpcPartyRequest> handler in Considering?.GetInvocationList() ?? [])
            {
                handler(request);
                if (request.IsDeferred) break;
            }
            // Deferral is checked again after all handlers return. Returning false skips the
            // native RunEvent and reports false to the caller.
            if (request.IsDeferred && CanDefer(request)) { scope.Skipped = true; __result = false; return false; }
        }
        catch (Exception error) { ReportFailure(error); }
        finally { scope.Request?.Close(); _publishing = false; }
        return true;
    }
    private static void AfterRun(bool __result, bool __runOriginal, RunScope? __state)
    {
        // Attempted is raised only for a published request that actually ran and whose scope is
        // still the innermost run.
        if (!__runOriginal || __state?.Request is null || __state.Skipped || _publishing || !ReferenceEquals(_run, __state)) return;
        try
        {
            if (!Current(__state.Update!)) return;
            if (Attempted is not { } handlers) return;
            var attempt = new NpcPartyAttempt(__state.Request, __result);
            _publishing = true;
            foreach (Action<NpcPartyAttempt> handler in handlers.GetInvocationList()) handler(attempt);
        }
        catch (Exception error) { ReportFailure(error); }
        finally { _publishing = false; }
    }
    private static Exception? FinishRun(Exception? __exception, RunScope? __state)
    {
        if (__state is { Depth: > 0 })
        {
            // Closing here as well covers runs that threw before AfterRun.
            __state.Request?.Close();
            if (ReferenceEquals(_run, __state)) _run = __state.Previous;
            _runDepth = __state.Depth - 1;
        }
        return __exception;
    }

    internal static bool CanDefer(NpcPartyRequest request)
    {
        // Defers only the request now being published, on the owner thread, at the depth its scope
        // was pushed, and outside RunEventNow.
        if (!_publishing || _run?.Request is not { } current || !ReferenceEquals(current, request) ||
            Environment.CurrentManagedThreadId != _ownerThread || _runDepth != _run.Depth || _directDepth != 0) return false;
        // Re-finding the entry ensures the queue still holds the same single match: with a start
        // time of 9.0 and a simulation time of 10.3, the age is 1.3, so this returns false and the
        // event runs.
        try { return FindQueued(_run, out var queued, out var age) && Same(queued, _run.Queued) && age < ReleaseAgeHours; }
        catch (Exception error) { ReportFailure(error); return false; }
    }

    /// <summary>
    /// Succeeds only when exactly one queue entry matches the scope's event, day and start time
    /// without a forced target, and the manager and queue stay unchanged during the scan.
    /// </summary>
    private static bool FindQueued(RunScope run, out global::Sons.Characters.VailWorldEvents.QueuedEvent match, out float age)
    {
        match = null!; age = 0;
        if (!Current(run.Update!)) return false;
        var manager = run.Update!.Manager;
        var queue = manager._queuedEvents;
        if (queue is null || queue.WasCollected) return false;
        var count = queue.Count;
        if (count is < 1 or > MaximumQueuedEvents) return false;
        var now = run.Update.Simulation.TimeInHours; age = now - run.StartTime;
        // The age must lie between 0 and 1.5 hours inclusive: a time of 10.0 with a start of 9.0
        // gives 1.0, which is accepted.
        if (!float.IsFinite(now) || !float.IsFinite(age) || age < 0 || age > 1.5f) return false;
        for (var index = 0; index < count; index++)
        {
            var queued = queue[index];
            // A null or collected entry aborts the whole search instead of being skipped.
            if (queued is null || queued.WasCollected) return false;
            // The start time is compared for exact float equality with the value passed to
            // RunEvent.
            if (Same(queued._event, run.Event) && queued.day == run.Day && queued._startTimeInHours == run.StartTime && queued._forceTarget is null)
            {
                // A second match makes the entry ambiguous, so nothing is deferred.
                if (match is not null) return false;
                match = queued;
            }
        }
        // The count, the queue object and the scope are checked again after the loop.
        return match is not null && queue.Count == count && Same(queue, manager._queuedEvents) && Current(run.Update);
    }

    /// <summary>
    /// A scope is current only if it is the top scope at the present update depth, on the server
    /// thread, with its world still current and the same live simulation instance.
    /// </summary>
    private static bool Current(UpdateScope scope) => scope is not null && ReferenceEquals(_scope, scope) && scope.Depth == _updateDepth &&
        OnServerThread() && scope.World.IsCurrent && Live(scope.Manager) && Live(scope.Simulation) && Same(scope.Simulation, global::Sons.Ai.Vail.VailWorldSimulation._instance);
    private static bool OnServerThread() => Environment.CurrentManagedThreadId == _ownerThread && BoltNetwork.isRunning && BoltNetwork.isServer;
    /// <summary>
    /// Combines Unity's overloaded null and bool checks with the interop collection flag and
    /// isActiveAndEnabled.
    /// </summary>
    private static bool Live(UnityEngine.Behaviour? value) => value != null && !value.WasCollected && value && value.isActiveAndEnabled;
    /// <summary>
    /// Compares native pointers, so two different managed wrappers around the same game object
    /// count as the same.
    /// </summary>
    private static bool Same(Il2CppObjectBase? left, Il2CppObjectBase? right) => left is not null && right is not null && !left.WasCollected && !right.WasCollected && left.Pointer == right.Pointer;
    private static void SetState(NpcPartyHookStatus status, string detail) => Volatile.Write(ref _state, new(status, detail));
    private static void ReportFailure(Exception error)
    {
        // Only the first failure is logged, and an exception from the logger itself is swallowed.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try { RuntimeEntryPoint.LogSource?.LogWarning("NPC party pacing unavailable (" + error.GetType().FullName + "). Native scheduling continues; further failures will not be logged."); } catch (Exception) { }
    }
}

public sealed class NpcPartyState { internal NpcPartyState(NpcPartyHookStatus status, string detail) { Status = status; Detail = detail; } public NpcPartyHookStatus Status { get; } public string Detail { get; } }
public sealed class NpcPartyRequest
{
    /// <summary>
    /// TryDefer works only on the thread that built the request, which is the thread running
    /// BeforeRun.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private bool _open = true, _deferAttempted;
    internal NpcPartyRequest(WorldRecordContext world, int day, float age) { WorldId = world.WorldId; WorldGeneration = world.Generation; ScheduledDay = day; QueueAgeHours = age; ObservedAt = DateTimeOffset.UtcNow; }
    public Guid WorldId { get; } public long WorldGeneration { get; } public int ScheduledDay { get; } public float QueueAgeHours { get; } public DateTimeOffset ObservedAt { get; }
    public bool IsDeferred { get; private set; }
    public bool TryDefer()
    {
        if (Environment.CurrentManagedThreadId != _thread || !Volatile.Read(ref _open)) return false;
        // Only the first call asks CanDefer; later calls repeat its answer.
        if (_deferAttempted) return IsDeferred;
        _deferAttempted = true; return IsDeferred = ServerNpcParties.CanDefer(this);
    }
    internal void Close() => Volatile.Write(ref _open, false);
}
/// <summary>
/// Handled carries the value returned by the native RunEvent.
/// </summary>
public sealed class NpcPartyAttempt { internal NpcPartyAttempt(NpcPartyRequest request, bool handled) { WorldId = request.WorldId; WorldGeneration = request.WorldGeneration; Handled = handled; ObservedAt = DateTimeOffset.UtcNow; } public Guid WorldId { get; } public long WorldGeneration { get; } public bool Handled { get; } public DateTimeOffset ObservedAt { get; } }
