/*
 * On the host, lets subscribers inspect and veto an actor's native lost-sight "run to and search"
 * thought just before it is chosen. A Harmony prefix on Group.TryRunThought pushes a thread-static
 * SearchScope for qualifying calls, and its finalizer pops it. Inside that scope, a postfix on
 * Thought.CanRun builds an NpcSearchRequest and passes it to the Considering handlers in turn. A
 * handler can count nearby searching actors through TryCountActiveSearches, which is limited per
 * frame, and then call TryDefer, which turns CanRun's true result into false. The request is
 * closed when the postfix ends, so it is usable only while the handlers run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using UnityEngine;
using global::Sons.Ai.Vail;
using global::Sons.Ai.Vail.StimuliQueries;
using global::Sons.Animation.Mae;

namespace Dortelio.Sons {
    /// <summary>
    /// Host-side coordination of the native lost-sight search selection. Handlers may count nearby
    /// active searches and defer the current candidate; native selection is otherwise unchanged.
    /// </summary>
    public static class ServerNpcSearch {
        /// <summary>
        /// When the verdict cache reaches this size, it is cleared entirely rather than trimmed.
        /// </summary>
        private const int MaxCachedVerdicts = 1024;
        /// <summary>
        /// TryCount gives up with LimitExceeded when the active actor list is longer than this.
        /// </summary>
        private const int MaxActors = 256;
        /// <summary>
        /// Count reads allowed per Unity frame, shared by all requests.
        /// </summary>
        private const int ReadsPerFrame = 8;

        /// <summary>
        /// Set to 1 by the first InstallHarmonyPatches call, so later calls return at once even if
        /// that first attempt failed.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// The installing thread; OnServerThread and IsCurrent refuse work on any other thread.
        /// </summary>
        private static int _ownerThread;
        private static int _reportedFailure;
        /// <summary>
        /// Nesting depth of TryRunThought calls on this thread. The prefix increments it and the
        /// finalizer restores it.
        /// </summary>
        [ThreadStatic] private static int _depth;
        /// <summary>
        /// Innermost qualifying TryRunThought call on this thread, linked to outer qualifying calls
        /// through Previous.
        /// </summary>
        [ThreadStatic] private static SearchScope _scope;
        /// <summary>
        /// True while handlers run, so any hook re-entered from handler code does nothing.
        /// </summary>
        [ThreadStatic] private static bool _publishing;
        /// <summary>
        /// Incremented on each scene or world change. IsSearchCached clears the cache when this
        /// differs from _cachedGeneration.
        /// </summary>
        private static int _definitionGeneration;
        private static int _cachedGeneration;
        private static int _reads;
        private static int _readFrame = -1;
        private static NpcSearchState _state = new NpcSearchState(NpcSearchHookStatus.NotAttempted, "NPC search hooks have not been installed.");
        /// <summary>
        /// Keyed by the Thought's native pointer, with the Group pointer stored so that reuse under
        /// another group is recomputed.
        /// </summary>
        private static readonly Dictionary<nint, SearchVerdict> SearchVerdicts = new Dictionary<nint, SearchVerdict>();

        /// <summary>Raised on the host thread when a native lost-sight search is about to be chosen.</summary>
        public static event Action<NpcSearchRequest> Considering;

        /// <summary>Current hook installation state.</summary>
        public static NpcSearchState State {
            get {
                return Volatile.Read(ref _state);
            }
        }

        internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string> addStartupWarning) {
            // Atomically claims the single installation attempt.
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
            if (support is null || !support.SafeForHarmonyPatches) {
                SetState(NpcSearchHookStatus.Disabled, support?.Detail ?? "Harmony support is unavailable.");
                return;
            }
            _ownerThread = System.Environment.CurrentManagedThreadId;
            // Cached verdicts are keyed by native pointers, so any scene or world change
            // invalidates them.
            GameRuntime.SceneChanged += _ => Interlocked.Increment(ref _definitionGeneration);
            GameRuntime.WorldChanged += _ => Interlocked.Increment(ref _definitionGeneration);
            SetState(NpcSearchHookStatus.Installing, "Registering native NPC search selection hooks.");
            try {
                // Throws if either method is not found; the catch below then records the Failed
                // status.
                MethodInfo tryRunThought = AccessTools.Method(typeof(Group), "TryRunThought",
                    new[] { typeof(Thought), typeof(VailActor), typeof(bool), typeof(bool) })
                    ?? throw new MissingMethodException("Group", "TryRunThought");
                MethodInfo canRun = AccessTools.Method(typeof(Thought), "CanRun",
                    new[] { typeof(VailActor), typeof(IStimuli).MakeByRefType(), typeof(ConditionSet), typeof(bool) })
                    ?? throw new MissingMethodException("Thought", "CanRun");
                var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-npc-search");
                // The prefix runs last so __runOriginal reflects earlier prefixes. The finalizer
                // runs even when the original throws, which keeps _depth and _scope balanced.
                harmony.Patch(tryRunThought,
                    prefix: new HarmonyMethod(typeof(ServerNpcSearch), nameof(BeforeThought)) { priority = HarmonyLib.Priority.Last },
                    finalizer: new HarmonyMethod(typeof(ServerNpcSearch), nameof(FinishThought)));
                harmony.Patch(canRun,
                    postfix: new HarmonyMethod(typeof(ServerNpcSearch), nameof(AfterCanRun)) { priority = HarmonyLib.Priority.Last });
            } catch (Exception error) {
                // Any patch already applied stays in place, but every hook also requires the
                // Installed status and does nothing under Failed.
                SetState(NpcSearchHookStatus.Failed, "NPC search registration failed; partial hooks remain inactive.");
                addStartupWarning?.Invoke("NPC search hook failed: " + error);
                return;
            }
            SetState(NpcSearchHookStatus.Installed, "Native lost-sight search selection hooks registered. Multiplayer behavior is not yet qualified.");
        }

        /// <summary>
        /// _depth is incremented for every call, qualifying or not, and __state carries it to
        /// FinishThought. Calls where the original is skipped or either bool argument is true never
        /// open a scope.
        /// </summary>
        private static void BeforeThought(Group __instance, Thought __0, VailActor __1, bool __2, bool __3, bool __runOriginal, out int __state) {
            __state = ++_depth;
            if (!__runOriginal || __2 || __3 || _publishing || Considering is null || State.Status != NpcSearchHookStatus.Installed) return;
            try {
                if (!OnServerThread() || !IsSearchCached(__instance, __0) || !IsLiveActor(__1)) return;
                // Pushes a scope keyed by this call's depth so that CanRun can tell it was reached
                // directly from this call.
                _scope = new SearchScope {
                    Depth = __state,
                    Previous = _scope,
                    Group = __instance,
                    Thought = __0,
                    Actor = __1,
                };
            } catch (Exception error) {
                ReportFailure(error);
            }
        }

        /// <summary>
        /// Pops the scope only if it belongs to this call, then sets _depth from __state rather
        /// than decrementing it, so an exception in a nested call cannot leave the depth off.
        /// Returning __exception passes it on unchanged.
        /// </summary>
        private static Exception FinishThought(Exception __exception, int __state) {
            if (__state > 0) {
                if (_scope?.Depth == __state) _scope = _scope.Previous;
                _depth = __state - 1;
            }
            return __exception;
        }

        /// <summary>
        /// Acts only when CanRun returned true and the innermost scope's depth equals the current
        /// depth, meaning no deeper TryRunThought call is in progress.
        /// </summary>
        private static void AfterCanRun(Thought __instance, VailActor __0, IStimuli __1, bool __3, bool __runOriginal, ref bool __result) {
            SearchScope scope = _scope;
            Action<NpcSearchRequest> considering = Considering;
            if (!__runOriginal || !__result || __3 || _publishing || considering is null || scope is null
                    || scope.Depth != _depth || State.Status != NpcSearchHookStatus.Installed) return;
            NpcSearchRequest request = null;
            try {
                // Re-checks that the thought and actor are the ones the prefix recorded and that
                // the thought's query is a lost-sight query.
                if (!OnServerThread() || !Same(scope.Thought, __instance) || !Same(scope.Actor, __0) || !IsLiveActor(__0)
                        || !IsSearchCached(scope.Group, __instance)
                        || __instance._stimuliQuery?.TryCast<StimuliQueryLostSight>() is null) return;
                LastSeenStimuli stimuli = __1?.TryCast<LastSeenStimuli>();
                if (stimuli is null || stimuli.WasCollected) return;
                Vector3 position = stimuli.Position();
                float memoryAge = stimuli.TimeSinceSeen();
                // Rejects non-finite values and memory ages outside 0 to 10 seconds. For example,
                // an age of 12.5 s leaves native selection untouched.
                if (!Finite(position) || !float.IsFinite(memoryAge) || memoryAge < 0f || memoryAge > 10f) return;
                request = new NpcSearchRequest((int)__0.TypeId, position, memoryAge);
                scope.Request = request;
                _publishing = true;
                // Handlers run one at a time, and the first deferral stops the rest. A throwing
                // handler skips later handlers and leaves __result unchanged, because __result is
                // set only after the loop.
                foreach (Action<NpcSearchRequest> handler in Delegate.EnumerateInvocationList(considering)) {
                    handler(request);
                    if (request.IsDeferred) break;
                }
                // Deferral applies only if the request is still current and the actor is still
                // live. A false result makes the native code treat the thought as not runnable.
                if (request.IsDeferred && IsCurrent(request) && IsLiveActor(scope.Actor)) __result = false;
            } catch (Exception error) {
                ReportFailure(error);
            } finally {
                // Closing the request makes any retained reference return Closed. scope.Request
                // and _publishing are reset only when this call set them.
                request?.Close();
                if (request is not null) {
                    scope.Request = null;
                    _publishing = false;
                }
            }
        }

        internal static bool IsCurrent(NpcSearchRequest request) {
            // True only on the owner thread during publication, when the innermost scope is at the
            // current depth and holds exactly this request.
            if (System.Environment.CurrentManagedThreadId == _ownerThread && _publishing && _scope?.Depth == _depth) {
                return ReferenceEquals(_scope.Request, request);
            }
            return false;
        }

        private static bool OnServerThread() {
            // Host check: Bolt must be running as the server.
            return System.Environment.CurrentManagedThreadId == _ownerThread && BoltNetwork.isRunning && BoltNetwork.isServer;
        }

        private static bool IsLiveActor(VailActor actor) {
            // The implicit Unity bool test also rejects destroyed objects whose wrapper is not yet
            // collected.
            return actor != null && !actor.WasCollected && actor && actor.isActiveAndEnabled && !actor.IsDead() && !actor.IsDying();
        }

        /// <summary>
        /// A cache hit needs the stored group pointer to match. If the same thought pointer arrives
        /// with another group, the verdict is recomputed and overwritten.
        /// </summary>
        private static bool IsSearchCached(Group group, Thought thought) {
            if (group == null || group.WasCollected || !group || thought is null || thought.WasCollected) return false;
            int generation = Volatile.Read(ref _definitionGeneration);
            if (generation != _cachedGeneration) {
                SearchVerdicts.Clear();
                _cachedGeneration = generation;
            }
            nint groupPointer = group.Pointer;
            nint thoughtPointer = thought.Pointer;
            if (SearchVerdicts.TryGetValue(thoughtPointer, out SearchVerdict verdict) && verdict.Group == groupPointer) {
                return verdict.IsSearch;
            }
            bool isSearch = IsSearch(group, thought);
            // Clears the whole cache at 1024 entries before inserting, so the next insert leaves
            // it holding one entry.
            if (SearchVerdicts.Count >= MaxCachedVerdicts) SearchVerdicts.Clear();
            SearchVerdicts[thoughtPointer] = new SearchVerdict(groupPointer, isSearch);
            return isSearch;
        }

        /// <summary>
        /// Identifies the search thought by ordinal matches on four strings: the group name, query
        /// type, target id and action sequence name.
        /// </summary>
        private static bool IsSearch(Group group, Thought thought) {
            if (group == null || group.WasCollected || !group || thought is null || thought.WasCollected
                    || !string.Equals(group.name, "CombatLostSightOfEnemy", StringComparison.Ordinal)
                    || !string.Equals(thought._stimuliQueryType, "Lost Sight", StringComparison.Ordinal)
                    || !string.Equals(thought._stimuliTargetId, "Groups/Enemy", StringComparison.Ordinal)) return false;
            ThoughtAction action = thought._action;
            MaeSequence sequence = action is null || action.WasCollected ? null : action._sequence;
            return sequence != null && !sequence.WasCollected && sequence
                && string.Equals(sequence.name, "RunToAndSearch", StringComparison.Ordinal);
        }

        private static bool Same(Il2CppObjectBase left, Il2CppObjectBase right) {
            // Identity is by native pointer; it is false if either side is null or collected.
            return left is not null && right is not null && !left.WasCollected && !right.WasCollected && left.Pointer == right.Pointer;
        }

        private static bool Finite(Vector3 value) {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        private static void SetState(NpcSearchHookStatus status, string detail) {
            Volatile.Write(ref _state, new NpcSearchState(status, detail));
        }

        private static void ReportFailure(Exception error) {
            // Only the first failure is logged. Exceptions from the logger itself are swallowed so
            // they cannot escape into the patched native call.
            if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
            try {
                RuntimeEntryPoint.LogSource?.LogWarning("NPC search coordination unavailable (" + error.GetType().FullName
                    + "). Native selection is unchanged; further failures will not be logged.");
            } catch (Exception) {
            }
        }

        /// <summary>
        /// The order of checks sets the status. A radius outside 2 to 40 returns Unavailable
        /// without using budget. The budget is taken before the manager and list checks, so a read
        /// that fails later still uses one of the eight.
        /// </summary>
        internal static bool TryCount(NpcSearchRequest request, float radius, out int count, out NpcSearchReadStatus status) {
            count = 0;
            status = NpcSearchReadStatus.Unavailable;
            try {
                if (!IsCurrent(request)) {
                    status = NpcSearchReadStatus.Closed;
                    return false;
                }
                if (!OnServerThread()) {
                    status = NpcSearchReadStatus.NotServer;
                    return false;
                }
                if (!float.IsFinite(radius) || radius < 2f || radius > 40f) return false;
                int frame = UnityEngine.Time.frameCount;
                if (_readFrame != frame) {
                    _readFrame = frame;
                    _reads = 0;
                }
                if (_reads >= ReadsPerFrame) {
                    status = NpcSearchReadStatus.BudgetExceeded;
                    return false;
                }
                _reads++;
                VailActorManager manager = VailActorManager._instance;
                if (manager == null || manager.WasCollected || !manager) return false;
                Il2CppSystem.Collections.Generic.List<VailActor> actors = manager._activeActors;
                if (actors is null || actors.WasCollected) return false;
                int actorCount = actors.Count;
                if (actorCount > MaxActors) {
                    status = NpcSearchReadStatus.LimitExceeded;
                    return false;
                }
                VailActor self = _scope.Actor;
                if (!IsLiveActor(self)) return false;
                bool foundSelf = false;
                int searching = 0;
                // The comparison uses squared distance in double precision. For example, radius 10
                // gives 100, and an actor offset (6, 0, 8) from the target has a squared distance
                // of 100 and is counted.
                double radiusSquared = (double)radius * radius;
                for (int i = 0; i < actorCount; i++) {
                    VailActor actor = actors[i];
                    if (!IsLiveActor(actor)) continue;
                    if (Same(actor, self)) {
                        foundSelf = true;
                        continue;
                    }
                    // Counts only other live actors that are running an action whose active group
                    // and thought pass the same IsSearch test.
                    MaeSequence activeAction = actor._activeActionInstance;
                    if (activeAction == null || activeAction.WasCollected || !activeAction
                            || !IsSearch(actor.GetActiveGroup(), actor.GetActiveThought())) continue;
                    VailActor.ActiveStimuliInfo info = actor._activeStimuli;
                    LastSeenStimuli stimuli = info is null || info.WasCollected ? null : info.Stimuli?.TryCast<LastSeenStimuli>();
                    // A searching actor whose stimulus lacks a fixed stored position fails the
                    // whole count instead of being skipped, so a successful count covers every
                    // matching actor.
                    if (stimuli is null || stimuli.WasCollected || !info._active || !info._hasPosition || info._transform != null) return false;
                    Vector3 position = info._position;
                    if (!Finite(position)) return false;
                    double dx = (double)position.x - request.TargetPosition.x;
                    double dy = (double)position.y - request.TargetPosition.y;
                    double dz = (double)position.z - request.TargetPosition.z;
                    if (dx * dx + dy * dy + dz * dz <= radiusSquared) searching++;
                }
                // After the loop, the count is kept only if self was in the list, the list size is
                // unchanged, the manager and list are the same objects, and self is still live.
                if (!foundSelf || actors.Count != actorCount || !Same(manager, VailActorManager._instance)
                        || !Same(actors, manager._activeActors) || !IsLiveActor(self)) return false;
                count = searching;
                status = NpcSearchReadStatus.Success;
                return true;
            } catch (Exception error) {
                status = NpcSearchReadStatus.Failed;
                ReportFailure(error);
                return false;
            }
        }

        /// <summary>
        /// One entry per qualifying TryRunThought call. Request is set only while handlers are
        /// being invoked for it.
        /// </summary>
        private sealed class SearchScope {
            internal int Depth;
            internal SearchScope Previous;
            internal Group Group;
            internal Thought Thought;
            internal VailActor Actor;
            internal NpcSearchRequest Request;
        }

        private readonly record struct SearchVerdict(nint Group, bool IsSearch);
    }

    /// <summary>Installation state of the NPC search hooks.</summary>
    public sealed class NpcSearchState {
        /// <summary>
        /// States are immutable; SetState replaces the whole object with a volatile write.
        /// </summary>
        internal NpcSearchState(NpcSearchHookStatus status, string detail) {
            Status = status;
            Detail = detail;
        }

        /// <summary>The hook status.</summary>
        public NpcSearchHookStatus Status { get; }

        /// <summary>A human-readable detail for the status.</summary>
        public string Detail { get; }
    }

    /// <summary>
    /// One native lost-sight search candidate offered to handlers on the host thread.
    /// Valid only while the handlers are being invoked.
    /// </summary>
    public sealed class NpcSearchRequest {
        /// <summary>
        /// Creating thread; CheckWindow rejects calls from any other thread with WrongThread.
        /// </summary>
        private readonly int _thread;
        /// <summary>
        /// Reflects only the latest count attempt. A later failed count resets it to false, so
        /// TryDefer needs the most recent count to have succeeded.
        /// </summary>
        internal bool HasCompleteCount;
        private bool _open = true;

        internal NpcSearchRequest(int actorTypeId, Vector3 position, float memoryAge) {
            _thread = System.Environment.CurrentManagedThreadId;
            ActorTypeId = actorTypeId;
            TargetPosition = position;
            MemoryAgeSeconds = memoryAge;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        /// <summary>Numeric actor type identity.</summary>
        public int ActorTypeId { get; }

        /// <summary>The native last-seen position the actor would search.</summary>
        public Vector3 TargetPosition { get; }

        /// <summary>Native last-seen age in seconds.</summary>
        public float MemoryAgeSeconds { get; }

        /// <summary>When the candidate was read.</summary>
        public DateTimeOffset ObservedAt { get; }

        /// <summary>Whether a handler deferred this search.</summary>
        public bool IsDeferred { get; private set; }

        /// <summary>Counts other actors already searching within <paramref name="radius"/> of the target.</summary>
        public bool TryCountActiveSearches(float radius, out int count, out NpcSearchReadStatus status) {
            // Checks thread and open state first, so a closed or foreign-thread call returns
            // without touching HasCompleteCount.
            count = 0;
            status = CheckWindow();
            if (status != NpcSearchReadStatus.Success) return false;
            HasCompleteCount = false;
            bool counted = ServerNpcSearch.TryCount(this, radius, out count, out status);
            HasCompleteCount = counted;
            return counted;
        }

        /// <summary>Defers this search; requires a complete count first.</summary>
        public bool TryDefer() {
            // Requires the open window, a successful latest count, and that this request is still
            // the one being published.
            if (CheckWindow() != NpcSearchReadStatus.Success || !HasCompleteCount || !ServerNpcSearch.IsCurrent(this)) return false;
            IsDeferred = true;
            return true;
        }

        private NpcSearchReadStatus CheckWindow() {
            if (System.Environment.CurrentManagedThreadId != _thread) return NpcSearchReadStatus.WrongThread;
            return Volatile.Read(ref _open) ? NpcSearchReadStatus.Success : NpcSearchReadStatus.Closed;
        }

        internal void Close() {
            // Called by the postfix's finally block once the handlers return or throw; after this,
            // every method reports Closed.
            Volatile.Write(ref _open, false);
        }
    }
}
