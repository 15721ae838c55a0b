/*
 * Hooks four native melee methods with Harmony so that, on a Bolt server, a weapon's trigger
 * contact with a damage node can be offered to Receiving observers before the node applies the
 * hit. Each freshly enabled weapon's impact data is also recorded as an activation. OnTriggerEnter
 * opens a per-thread contact scope that OnImpact must match. OnImpact builds a MeleeImpactRequest,
 * revalidates it after every observer, and skips the native hit when it is rejected or stale.
 * OnEnable and SetDamage maintain a fixed activation table that later requests are matched
 * against, and hook work is confined to the thread that installed the hooks.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using VailActor = Sons.Ai.Vail.VailActor;
using VailActorClassId = Sons.Ai.Vail.VailActorClassId;
using VailActorNetworked = Sons.Ai.Vail.VailActorNetworked;
using VailTypes = Sons.Ai.Vail.VailTypes;

namespace Dortelio.Sons;

/// <summary>Borrowed host hit-start contacts for authenticated NPC melee damage.</summary>
public static class ServerMeleeImpacts
{
    /// <summary>Thread-safe singleton service key. The value type is <see cref="MeleeImpactHookState"/>.</summary>
    public const string ServiceKey = "solmerel.sons.serverMeleeImpacts";
    /// <summary>
    /// Per-frame, per-world cap on impacts that pass the contact-scope match in BeforeImpact; once
    /// it is reached, further impacts reach no observer but still obey the strict block decision.
    /// </summary>
    public const int MaximumImpactsPerFrame = 128;

    /// <summary>
    /// Written with Volatile.Write by Publish and read through State, so readers always see a whole
    /// status and detail pair; it stays NotAttempted until the install runs.
    /// </summary>
    private static MeleeImpactHookState _state = new(
        MeleeImpactHookStatus.NotAttempted,
        "NPC melee contact hooks have not been installed.");
    /// <summary>
    /// Set to 1 by the first install call, so every later call returns at once, even if that first
    /// install was disabled or failed.
    /// </summary>
    private static int _attempted;
    /// <summary>
    /// Managed thread id recorded at install; the hooks and queries compare against it and do
    /// nothing, or let the native code run unchanged, on any other thread.
    /// </summary>
    private static int _thread;
    /// <summary>
    /// Latch for Report so that only the first observation failure is logged.
    /// </summary>
    private static int _reported;
    private const int MaximumContactDepth = 8;
    /// <summary>
    /// Innermost OnTriggerEnter scope on this thread; it is null outside a contact, or when nesting
    /// exceeds MaximumContactDepth, so deeper impacts are not dispatched.
    /// </summary>
    [ThreadStatic] private static ContactScope? _contact;
    [ThreadStatic] private static int _contactDepth;
    /// <summary>
    /// Request currently offered to observers; a non-null value blocks nested dispatch in
    /// BeforeImpact, and Current requires the request to be this exact object.
    /// </summary>
    [ThreadStatic] private static MeleeImpactRequest? _dispatching;
    /// <summary>
    /// Together with _impactReads and _budgetWorld, this forms the MaximumImpactsPerFrame counter,
    /// which resets whenever the frame number or the world context object changes.
    /// </summary>
    private static int _budgetFrame;
    private static int _impactReads;
    private static WorldRecordContext? _budgetWorld;
    /// <summary>
    /// FindActivationSlot returns -1 when all 256 slots hold current activations, and the new
    /// activation is then not recorded.
    /// </summary>
    private const int MaximumActivations = 256;
    private const int MaximumActivationDepth = 8;
    private static readonly MeleeActivation?[] _activations = new MeleeActivation?[MaximumActivations];
    /// <summary>
    /// Innermost OnEnable being handled on this thread, linked through Previous so that
    /// RetireWeaponActivation can invalidate every pending birth for a weapon.
    /// </summary>
    [ThreadStatic] private static ActivationBirth? _activationBirth;
    [ThreadStatic] private static int _activationDepth;

    /// <summary>Observation and optional claim for a static local contact relationship.</summary>
    public static event Action<MeleeImpactRequest>? Receiving;
    /// <summary>Latest durable health of the optional hook.</summary>
    public static MeleeImpactHookState State => Volatile.Read(ref _state);
    /// <summary>
    /// Before install _thread is 0, which no managed thread id equals, so this is false until the
    /// hooks are installed.
    /// </summary>
    internal static bool IsOwnerThread => Environment.CurrentManagedThreadId == _thread;

    /// <summary>
    /// Runs at most once. It looks up the four native methods by name and signature, throws
    /// MissingMethodException if any is absent, and patches them under one Harmony id. It publishes
    /// Installing and then Installed, or Failed with the error text passed to warning. When support
    /// is null or cannot patch, the status becomes Disabled and nothing is patched; the owner
    /// thread is recorded before either branch.
    /// </summary>
    internal static void InstallHarmonyPatches(Loader.HarmonySupportSnapshot support, Action<string>? warning)
    {
        if (Interlocked.Exchange(ref _attempted, 1) != 0) return;
        _thread = Environment.CurrentManagedThreadId;
        // Every hook registers at VeryHigh priority except the activation finalizer below, which
        // registers at Last.
        HarmonyLib.HarmonyMethod Hook(string name) => new(typeof(ServerMeleeImpacts), name) { priority = HarmonyLib.Priority.VeryHigh };
        if (support is null || !support.SafeForHarmonyPatches)
        {
            Publish(MeleeImpactHookStatus.Disabled, "Safe native patch support is unavailable.");
            return;
        }
        Publish(MeleeImpactHookStatus.Installing, "Registering NPC melee contact boundaries.");
        try
        {
            var contact = HarmonyLib.AccessTools.Method(
                typeof(global::Sons.Gameplay.MeleeWeapon), "OnTriggerEnter", new[] { typeof(UnityEngine.Collider) });
            var impact = HarmonyLib.AccessTools.Method(
                typeof(global::Sons.Weapon.DamageNode), "OnImpact", new[] { typeof(IImpactSender), typeof(IImpactData) });
            var activation = HarmonyLib.AccessTools.Method(
                typeof(global::Sons.Gameplay.MeleeWeapon), "OnEnable", Type.EmptyTypes);
            var setDamage = HarmonyLib.AccessTools.Method(
                typeof(global::Sons.Gameplay.MeleeWeapon), "SetDamage", new[] { typeof(float) });
            if (contact is null || impact is null || activation is null || setDamage is null)
                throw new MissingMethodException("NPC melee contact or activation boundaries are unavailable.");
            var harmony = new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-server-melee-impacts");
            // The finalizer restores the contact scope even when OnTriggerEnter throws, so a
            // failing contact cannot leave a scope that a later OnImpact would match.
            harmony.Patch(contact, prefix: Hook(nameof(BeforeContact)), finalizer: Hook(nameof(FinishContact)));
            harmony.Patch(impact, prefix: Hook(nameof(BeforeImpact)));
            // The prefix pushes an ActivationBirth, the postfix records whether OnEnable actually
            // ran, and the finalizer registers the activation and pops the birth.
            harmony.Patch(
                activation, prefix: Hook(nameof(BeforeActivation)), postfix: Hook(nameof(AfterActivation)),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(ServerMeleeImpacts), nameof(FinishActivation))
                    { priority = HarmonyLib.Priority.Last });
            // A damage change retires both pending births and stored activations for that weapon.
            harmony.Patch(setDamage, prefix: Hook(nameof(BeforeSetDamage)));
            Publish(MeleeImpactHookStatus.Installed,
                "NPC melee contact and activation hooks registered; multiplayer interception remains unqualified.");
        }
        catch (Exception error)
        {
            Publish(MeleeImpactHookStatus.Failed, "NPC melee hook registration failed; policy dispatch is disabled.");
            warning?.Invoke($"NPC melee contact hook registration failed: {error}");
        }
    }

    /// <summary>
    /// Prefix on MeleeWeapon.OnTriggerEnter. It acts only when the original will run, Receiving has
    /// subscribers, hooks are installed, the call is on the owner thread and Bolt runs as server.
    /// It then saves the current scope and depth into __state and pushes a ContactScope for this
    /// weapon and collider. Otherwise __state stays default, so FinishContact restores nothing.
    /// </summary>
    private static void BeforeContact(
        global::Sons.Gameplay.MeleeWeapon __instance, UnityEngine.Collider __0, bool __runOriginal, out ContactState __state)
    {
        __state = default;
        if (!__runOriginal || Receiving is null || State.Status != MeleeImpactHookStatus.Installed
            || Environment.CurrentManagedThreadId != _thread) return;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return;
            __state = new ContactState(true, _contact, _contactDepth);
            _contactDepth++;
            _contact = null;
            // From depth 9 on, _contact stays null so impacts inside that contact find no scope,
            // while the depth still counts so that restoration stays balanced.
            if (_contactDepth <= MaximumContactDepth) _contact = new ContactScope(__instance, __0);
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Pops the scope pushed by BeforeContact and returns the exception unchanged, so failure
    /// behavior of the native method is not altered.
    /// </summary>
    private static Exception? FinishContact(Exception? __exception, ContactState __state)
    {
        if (__state.Entered)
        {
            _contact = __state.Previous;
            _contactDepth = __state.PreviousDepth;
        }
        return __exception;
    }

    /// <summary>
    /// Prefix on DamageNode.OnImpact; returning false skips the native impact. It first computes a
    /// strict-combat block for remote melee targets, which applies whether or not dispatch happens.
    /// Dispatch needs observers, a contact scope for the sender's weapon, no dispatch in progress,
    /// frame budget, a direct collider-to-node contact and a successful SourceCapture. The request
    /// is revalidated after each observer and once more at the end.
    /// </summary>
    private static bool BeforeImpact(
        global::Sons.Weapon.DamageNode __instance, IImpactSender? __0, IImpactData? __1, bool __runOriginal)
    {
        if (!__runOriginal || !IsOwnerThread) return true;
        bool strictNetworkBlock = false;
        // Saved so the finally block can restore the outer dispatch marker, which only happens
        // once current is assigned.
        var before = _dispatching;
        MeleeImpactRequest? current = null;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return true;
            // Evaluated only when strict-combat owners exist and the sender is a native
            // MeleeWeapon hitting a node that ServerWorld reads as a remote melee target; the
            // result is returned negated, so a block skips the native impact even when no observer
            // sees it.
            if (Combat.StrictCombatServerHits.HasOwners
                && Native(__0)
                && Native(__0!.TryCast<global::Sons.Gameplay.MeleeWeapon>())
                && ServerWorld.TryReadRemoteMeleeTarget(__instance, out var blockedConnection))
            {
                uint maskedIdentity = blockedConnection.ConnectionId;
                ServerSession? maskedSource = ServerSessions.ResolveSource(blockedConnection);
                strictNetworkBlock = Combat.StrictCombatServerHits.Blocks(
                    blockedConnection, maskedIdentity, maskedSource);
            }
            var observer = Receiving;
            var contact = _contact;
            // A nested OnImpact during an observer callback finds _dispatching set and is not
            // dispatched again; the sender must be the exact weapon of the innermost contact.
            if (observer is null || contact is null || _dispatching is not null
                || State.Status != MeleeImpactHookStatus.Installed
                || !Same(__0, contact.Weapon)) return !strictNetworkBlock;
            if (!WorldRecords.TryGetCurrent(out var world, out _)) return !strictNetworkBlock;
            int frame = UnityEngine.Time.frameCount;
            // Example: after 128 counted impacts in frame 500 the budget is spent; the first
            // impact in frame 501, or in another world context, resets the count to 0 before
            // incrementing.
            if (!ReferenceEquals(world, _budgetWorld) || frame != _budgetFrame)
            {
                _budgetWorld = world;
                _budgetFrame = frame;
                _impactReads = 0;
            }
            if (_impactReads >= MaximumImpactsPerFrame) return !strictNetworkBlock;
            // Counted before the contact and capture checks, so impacts that fail those checks
            // still use budget.
            _impactReads++;
            // The node must sit on the very GameObject of the collider that OnTriggerEnter
            // received, and be that object's only IImpactReceiver.
            if (!DirectContact(contact.Collider!, __instance)) return !strictNetworkBlock;
            // TryCast yields null when the data is not MeleeImpactData; TryCapture then fails and
            // no request is made.
            var data = __1?.TryCast<MeleeImpactData>();
            if (!SourceCapture.TryCapture(contact.Weapon!, data, out var source)) return !strictNetworkBlock;
            current = new MeleeImpactRequest(contact, world, frame, contact.Collider, __instance, source);
            // Set before the first validity check, because Current requires the request to be the
            // active dispatch.
            _dispatching = current;
            if (!current.IsCurrent(false)) return !strictNetworkBlock;
            // The invocation list comes from the delegate read above, so subscribers added during
            // dispatch are not called for this impact.
            foreach (var observe in Delegate.EnumerateInvocationList(observer))
            {
                // Observer snapshots are not copy authority; a same-thread
                // prior callback or lifecycle transition may already decide
                // and requalify this same current exact request.
                observe(current);
                // A rejection by any observer ends dispatch and skips the native impact; later
                // observers are not called.
                if (current.IsRejected) return false;
                if (!current.IsCurrent(false))
                {
                    current.Reject();
                    return false;
                }
            }
            // An observer is allowed to decide after qualifying the request;
            // return false when either the observed or the just-decided state
            // can no longer authorize borrowed repercussion objects.
            if (!current.IsCurrent())
            {
                current.Reject();
                return false;
            }
            // Reached only when every observer left the request current and unrejected; the strict
            // block can still skip the native impact.
            return !strictNetworkBlock;
        }
        catch (Exception error)
        {
            // Once a request exists, an exception rejects it and skips the native impact; before
            // that point, the native impact runs unless the strict block applies.
            current?.Reject();
            Report(error);
            return current is null && !strictNetworkBlock;
        }
        finally
        {
            if (current is not null)
            {
                // Runs on every exit after the request was created, including the early returns,
                // and then restores the outer dispatch marker.
                current.Close();
                _dispatching = before;
            }
        }
    }

    /// <summary>
    /// Full validity test for a request: owner thread, same active dispatch, installed hooks, Bolt
    /// server, same world record, same Unity frame, same contact scope object and collider, and a
    /// direct contact. Any change of frame, world or contact scope makes an earlier request
    /// permanently stale.
    /// </summary>
    internal static bool Current(MeleeImpactRequest request, bool checkReceivers) =>
        Environment.CurrentManagedThreadId == _thread
        && ReferenceEquals(_dispatching, request)
        && State.Status == MeleeImpactHookStatus.Installed
        && BoltNetwork.isRunning
        && BoltNetwork.isServer
        && WorldRecords.IsCurrent(request.World)
        && UnityEngine.Time.frameCount == request.Frame
        && _contact is not null
        && ReferenceEquals(_contact, request.Contact)
        && Same(_contact.Collider, request.Collider)
        && DirectContact(request.Collider, request.Node, checkReceivers);

    /// <summary>
    /// True when a live, enabled collider belongs to an active-in-hierarchy GameObject that is the
    /// node's own GameObject. With checkReceivers, that object must also carry exactly one
    /// IImpactReceiver and it must be this node; two receivers fail even if one is the node.
    /// </summary>
    private static bool DirectContact(
        UnityEngine.Collider collider, global::Sons.Weapon.DamageNode node, bool checkReceivers = true)
    {
        if (!Live(collider) || !collider.enabled || !Live(node)) return false;
        var observed = collider.gameObject;
        if (!observed.activeInHierarchy || !Same(observed, node.gameObject)) return false;
        if (!checkReceivers) return true;
        var receivers = observed.GetComponents<IImpactReceiver>();
        return receivers is not null && !receivers.WasCollected && receivers.Length == 1 && Same(receivers[0], node);
    }

    /// <summary>
    /// Writes the volatile field first and then the loader service registry under ServiceKey, so
    /// State and the service hold the same object.
    /// </summary>
    private static void Publish(MeleeImpactHookStatus status, string detail)
    {
        var next = new MeleeImpactHookState(status, detail);
        Volatile.Write(ref _state, next);
        Loader.Modding.SetService(ServiceKey, next);
    }

    /// <summary>
    /// Logs only the type name of the first exception passed in; later calls return at once, and a
    /// failure while logging is swallowed so it never escapes into a hook.
    /// </summary>
    internal static void Report(Exception error)
    {
        if (Interlocked.Exchange(ref _reported, 1) != 0) return;
        try { Loader.RuntimeEntryPoint.LogSource?.LogWarning(
            $"NPC melee contact observation failed ({error.GetType().Name}). Further observation failures will not be logged."); }
        catch { }
    }

    /// <summary>
    /// Prefix on MeleeWeapon.OnEnable, owner thread only. It retires any activation for this weapon
    /// and always pushes an ActivationBirth so FinishActivation can restore depth. The birth is
    /// captured, keeping the impact data present before OnEnable and the world, only below the
    /// depth limit, with hooks installed, on a Bolt server, with a live weapon, a current world
    /// record, and native or absent cached data.
    /// </summary>
    private static void BeforeActivation(global::Sons.Gameplay.MeleeWeapon __instance, out ActivationBirth? __state)
    {
        __state = null;
        if (Environment.CurrentManagedThreadId != _thread) return;
        try
        {
            RetireWeaponActivation(__instance);
            __state = new ActivationBirth(__instance, _activationBirth, _activationDepth);
            _activationDepth++;
            // A birth over the depth limit is returned without becoming _activationBirth and stays
            // uncaptured.
            if (_activationDepth > MaximumActivationDepth) return;
            if (State.Status != MeleeImpactHookStatus.Installed || !BoltNetwork.isRunning
                || !BoltNetwork.isServer || !Live(__instance)
                || !WorldRecords.TryGetCurrent(out var world, out _)) return;
            var data = __instance._cachedImpactData;
            if (data is not null && !Native(data)) return;
            __state.PreviousData = data;
            __state.World = world;
            __state.Captured = true;
            _activationBirth = __state;
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// __runOriginal tells whether OnEnable ran; only a completed OnEnable can register an
    /// activation.
    /// </summary>
    private static void AfterActivation(bool __runOriginal, ActivationBirth? __state)
    {
        if (__state is not null) __state.Completed = __runOriginal;
    }

    /// <summary>
    /// Registered at Last priority. An activation is recorded only when OnEnable finished without
    /// exception, the birth was captured and not invalidated by SetDamage or a nested enable of the
    /// same weapon, the session and world still hold, and OnEnable left a new native impact data
    /// object that looks fresh. The birth and depth are popped in finally in every case.
    /// </summary>
    private static Exception? FinishActivation(Exception? __exception, ActivationBirth? __state)
    {
        if (__state is null || Environment.CurrentManagedThreadId != _thread) return __exception;
        try
        {
            if (__exception is not null || !__state.Captured || !__state.Completed
                || __state.Invalidated || State.Status != MeleeImpactHookStatus.Installed
                || !BoltNetwork.isRunning || !BoltNetwork.isServer
                || !WorldRecords.IsCurrent(__state.World) || !Live(__state.Weapon)) return __exception;
            var data = __state.Weapon!._cachedImpactData;
            // Fresh means the data differs from the object seen before OnEnable, captures without
            // requiring melee to be active, and has non-negative original damage, remaining damage
            // bit-equal to it, accumulated damage exactly +0 and impact id 0. Example: original 25
            // with remaining 25 passes; remaining 20 or accumulated -0 fails.
            if (!Native(data) || (__state.PreviousData is not null && !Native(__state.PreviousData))
                || Same(data, __state.PreviousData)
                || !SourceCapture.TryCapture(__state.Weapon, data, out var capture, false)
                || capture!.OriginalDamage < 0f
                || !Bits(capture.OriginalDamage, capture.RemainingDamage)
                || !Bits(capture.AccumulatedDamage, 0f) || capture.NativeImpactId != 0) return __exception;
            // The search may retire stale activations; a result of -1 drops this activation.
            int slot = FindActivationSlot();
            if (slot >= 0) _activations[slot] = new MeleeActivation(capture, __state.World, slot);
        }
        catch (Exception error) { Report(error); }
        finally
        {
            _activationBirth = __state.Previous;
            _activationDepth = __state.PreviousDepth;
        }
        return __exception;
    }

    /// <summary>
    /// Never skips SetDamage; it only retires state tied to this weapon.
    /// </summary>
    private static void BeforeSetDamage(global::Sons.Gameplay.MeleeWeapon __instance)
    {
        if (Environment.CurrentManagedThreadId != _thread) return;
        try { RetireWeaponActivation(__instance); }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Invalidates every pending birth for the weapon, so its FinishActivation records nothing, and
    /// retires every stored activation whose source weapon is the same native object.
    /// </summary>
    private static void RetireWeaponActivation(global::Sons.Gameplay.MeleeWeapon weapon)
    {
        for (var birth = _activationBirth; birth is not null; birth = birth.Previous)
            if (Same(birth.Weapon, weapon)) birth.Invalidated = true;
        for (int i = 0; i < _activations.Length; i++)
        {
            var activation = _activations[i];
            if (activation is { } active && active.Source.IsWeapon(weapon))
                RetireActivation(active);
        }
    }

    /// <summary>
    /// Retired is set even if the slot already holds a different activation; only a slot still
    /// pointing at this activation is cleared.
    /// </summary>
    private static void RetireActivation(MeleeActivation activation)
    {
        activation.Retired = true;
        if (ReferenceEquals(_activations[activation.Slot], activation)) _activations[activation.Slot] = null;
    }

    /// <summary>
    /// Revalidates every occupied slot before choosing, so stale activations are retired and their
    /// slots reused, then returns the lowest free index or -1. Example: slot 0 stale and slot 1
    /// current gives slot 0, cleared during the scan.
    /// </summary>
    private static int FindActivationSlot()
    {
        int empty = -1;
        for (int i = 0; i < _activations.Length; i++)
        {
            var active = _activations[i];
            if (active is not null) ActivationCurrent(active);
            if (_activations[i] is null && empty < 0) empty = i;
        }
        return empty;
    }

    /// <summary>
    /// False on other threads and for null, retired or displaced activations. Otherwise true only
    /// while hooks are installed, Bolt is a server, the world record is current and the captured
    /// source still matches the live objects; any failed check or exception retires the activation,
    /// so a false result is final.
    /// </summary>
    internal static bool ActivationCurrent(MeleeActivation activation)
    {
        if (Environment.CurrentManagedThreadId != _thread || activation is null) return false;
        if (activation.Retired || !ReferenceEquals(_activations[activation.Slot], activation)) return false;
        try
        {
            if (State.Status == MeleeImpactHookStatus.Installed && BoltNetwork.isRunning && BoltNetwork.isServer
                && WorldRecords.IsCurrent(activation.World) && activation.Source.IsActivationCurrent()) return true;
        }
        catch (Exception error) { Report(error); }
        RetireActivation(activation);
        return false;
    }

    /// <summary>
    /// Requires a fully current request, a current activation and the same world object. If the
    /// stable fields differ and the weapon instance id is the same, the activation is retired; a
    /// mismatch on another instance id leaves it stored.
    /// </summary>
    internal static bool ActivationMatches(MeleeActivation? activation, MeleeImpactRequest? request)
    {
        if (Environment.CurrentManagedThreadId != _thread || request?.IsCurrent() != true
            || !ActivationCurrent(activation!) || !ReferenceEquals(activation!.World, request.World)) return false;
        try
        {
            if (activation.Source.MatchesActivation(request.Source)) return true;
            if (request.WeaponInstanceId == activation.WeaponInstanceId) RetireActivation(activation);
        }
        catch (Exception error)
        {
            RetireActivation(activation);
            Report(error);
        }
        return false;
    }

    /// <summary>
    /// Uses the first slot whose weapon instance id equals the request's and returns that slot's
    /// match result, without searching further after a mismatch; on false, activation is null.
    /// </summary>
    internal static bool TryGetActivation(MeleeImpactRequest? request, out MeleeActivation activation)
    {
        activation = null!;
        if (Environment.CurrentManagedThreadId != _thread || request is null) return false;
        for (int i = 0; i < _activations.Length; i++)
        {
            var candidate = _activations[i];
            if (candidate is null || candidate.WeaponInstanceId != request.WeaponInstanceId) continue;
            if (!ActivationMatches(candidate, request)) return false;
            activation = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A wrapper counts as native only while non-null, not collected and with a nonzero pointer;
    /// Same compares pointers, so two wrappers of one native object are equal.
    /// </summary>
    private static bool Native(
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? value) =>
        value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero;
    /// <summary>
    /// Adds Unity's bool conversion, which is false for a destroyed object.
    /// </summary>
    private static bool Live(UnityEngine.Object? value) => Native(value) && (bool)value!;
    private static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? left,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? right) =>
        Native(left) && Native(right) && left!.Pointer == right!.Pointer;
    /// <summary>
    /// Both null is a match; one null, or either side not native, is not.
    /// </summary>
    private static bool SameOptional(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? left,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? right) =>
        left is null ? right is null : Same(left, right);
    private static bool Finite(UnityEngine.Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    /// <summary>
    /// Compares raw bit patterns, so 0 and -0 differ while identical NaN patterns match.
    /// </summary>
    private static bool Bits(float left, float right) =>
        BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);
    private static bool Bits(UnityEngine.Vector3 left, UnityEngine.Vector3 right) =>
        Bits(left.x, right.x) && Bits(left.y, right.y) && Bits(left.z, right.z);

    /// <summary>
    /// Weapon and collider of one OnTriggerEnter call; BeforeImpact and Current compare this object
    /// by reference, so each contact call has its own identity.
    /// </summary>
    private sealed class ContactScope(
        global::Sons.Gameplay.MeleeWeapon? weapon, UnityEngine.Collider? collider)
    {
        internal global::Sons.Gameplay.MeleeWeapon? Weapon = weapon;
        internal UnityEngine.Collider? Collider = collider;
    }

    /// <summary>
    /// State for one OnEnable call: pushed by BeforeActivation, marked by AfterActivation and
    /// RetireWeaponActivation, then read and popped by FinishActivation.
    /// </summary>
    private sealed class ActivationBirth(global::Sons.Gameplay.MeleeWeapon? weapon, ActivationBirth? previous, int previousDepth)
    {
        internal global::Sons.Gameplay.MeleeWeapon? Weapon = weapon;
        internal MeleeImpactData? PreviousData;
        internal WorldRecordContext? World;
        internal ActivationBirth? Previous = previous;
        internal int PreviousDepth = previousDepth;
        internal bool Captured;
        internal bool Completed;
        internal bool Invalidated;
    }

    /// <summary>
    /// Snapshot of a melee weapon, its owning actor, the actor's Bolt entity, its weapon list entry
    /// and the current impact data, built only after TryCapture validates the whole chain.
    /// MatchesActivation and IsActivationCurrent compare stable fields, while IsCurrent recaptures
    /// and compares every field.
    /// </summary>
    internal sealed class SourceCapture
    {
        /// <summary>
        /// TryCapture refuses actors with no melee weapons or more than 32.
        /// </summary>
        private const int MaximumWeapons = 32;
        private readonly global::Sons.Gameplay.MeleeWeapon _weapon;
        private readonly UnityEngine.GameObject _weaponObject;
        private readonly VailActor _actor;
        private readonly VailActorNetworked _network;
        private readonly BoltEntity _entity;
        private readonly Bolt.Entity _attachment;
        private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Ai.Vail.MeleeWeapon> _weapons;
        private readonly global::Sons.Ai.Vail.MeleeWeapon _entry;
        private readonly MeleeImpactData _data;
        private readonly global::Sons.Items.Core.MeleeWeaponData _weaponData;
        private readonly global::Sons.Animation.Mae.MaeSequence? _actionAsset;
        private readonly global::Sons.Animation.Mae.MaeSequence? _action;
        private readonly Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? _actionTarget;
        private readonly Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? _statusEffects;
        private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<VailActorClassId>? _actorClasses;
        private readonly int _weaponCount;
        private readonly int _actionFlags;
        private readonly UnityEngine.Vector3 _effectVelocity;

        private SourceCapture(
            global::Sons.Gameplay.MeleeWeapon weapon, VailActor actor, VailActorNetworked network,
            BoltEntity entity, Bolt.Entity attachment,
            Il2CppSystem.Collections.Generic.List<global::Sons.Ai.Vail.MeleeWeapon> weapons,
            global::Sons.Ai.Vail.MeleeWeapon entry, MeleeImpactData data, global::Sons.Items.Core.MeleeWeaponData weaponData)
        {
            _weapon = weapon; _weaponObject = weapon.gameObject; _actor = actor;
            _network = network; _entity = entity; _attachment = attachment; _weapons = weapons;
            _weaponCount = weapons.Count; _entry = entry; _data = data; _weaponData = weaponData;
            // Action target and flags are read only for a live action; otherwise the flags stay 0
            // and the target null.
            _actionAsset = actor._activeActionAsset; _action = actor._activeActionInstance;
            if (_action is not null && Live(_action))
            {
                _actionTarget = _action._target;
                // Value 1 marks in use, 2 ended, 4 interrupted and 8 failed; HasRunningAction
                // requires exactly 1, that is in use and none of the others.
                _actionFlags = (_action._InUse_k__BackingField ? 1 : 0)
                    | (_action._ended ? 2 : 0) | (_action._interrupted ? 4 : 0) | (_action._failed ? 8 : 0);
            }
            HasRunningAction = Live(_actionAsset) && Live(_action) && Same(_actionTarget, actor)
                && _actionFlags == 1;
            ActorInstanceId = actor.GetInstanceID();
            ActorTypeId = (int)actor._id;
            _actorClasses = VailTypes._typeToClass;
            // ActorClassId stays null when the type table is not native or the type id is out of
            // range; type id 7 with a 5-entry table yields null.
            if (Native(_actorClasses) && ActorTypeId >= 0
                && ActorTypeId < _actorClasses!.Length)
                ActorClassId = (int)_actorClasses[ActorTypeId];
            WeaponInstanceId = weapon.GetInstanceID();
            ActorNetworkId = attachment.NetworkId.PackedValue;
            AnimationStateHash = entry._animStateHash;
            OriginalDamage = data._originalRawDamage;
            RemainingDamage = data._remainingRawDamage;
            AccumulatedDamage = data._accumulatedDamage;
            NativeImpactId = data._uniqueId;
            MeleeType = (int)data._type;
            IsDemonic = data._isDemonic;
            Weight = weaponData.Weight;
            Center = data._center;
            Velocity = data._velocity;
            _effectVelocity = data._impactEffectVelocity;
            _statusEffects = data._statusEffects;
            // Null effects count as 0 and unreadable ones as null, so the two compare differently.
            StatusEffectCount = ReadStatusEffectCount(_statusEffects);
        }

        internal int ActorInstanceId { get; }
        internal int ActorTypeId { get; }
        internal int? ActorClassId { get; }
        internal int? StatusEffectCount { get; }
        internal int WeaponInstanceId { get; }
        internal ulong ActorNetworkId { get; }
        internal int AnimationStateHash { get; }
        internal bool HasRunningAction { get; }
        internal float OriginalDamage { get; }
        internal float RemainingDamage { get; }
        internal float AccumulatedDamage { get; }
        internal int NativeImpactId { get; }
        internal int MeleeType { get; }
        internal bool IsDemonic { get; }
        internal float Weight { get; }
        internal UnityEngine.Vector3 Center { get; }
        internal UnityEngine.Vector3 Velocity { get; }

        /// <summary>
        /// Walks weapon, impact data, actor, networked component, Bolt entity and attachment,
        /// requiring each link to point back to the previous one, the attachment to be owned and
        /// not frozen, and exactly one enabled list entry for this weapon's GameObject. With
        /// requireMeleeActive false, an actor whose melee is not active is accepted. Any non-finite
        /// damage, weight or vector leaves capture null.
        /// </summary>
        internal static bool TryCapture(
            global::Sons.Gameplay.MeleeWeapon weapon, MeleeImpactData? data,
            out SourceCapture? capture, bool requireMeleeActive = true)
        {
            capture = null;
            if (!Live(weapon) || !weapon.isActiveAndEnabled || !Native(data)
                || !Same(weapon._cachedImpactData, data) || !Same(data!._sender, weapon)) return false;
            var actor = weapon._ownerActor;
            if (!Live(actor) || !actor.isActiveAndEnabled || actor._isDead || (requireMeleeActive && !actor._meleeIsActive))
                return false;
            var network = actor._actorNetworked;
            if (!Live(network) || !Same(network._vailActor, actor)) return false;
            var entity = network._entity;
            if (!Live(entity) || !entity.isAttached) return false;
            var attachment = entity._entity;
            if (!Native(attachment) || !attachment.IsOwner || attachment.IsFrozen
                || !Same(attachment.UnityObject, entity)) return false;
            var weapons = actor._meleeWeapons;
            if (!Native(weapons) || weapons.Count <= 0 || weapons.Count > MaximumWeapons) return false;
            var gameObject = weapon.gameObject;
            global::Sons.Ai.Vail.MeleeWeapon? entry = null;
            int count = weapons.Count;
            for (int i = 0; i < count; i++)
            {
                var candidate = weapons[i];
                if (!Native(candidate) || !Same(candidate._gameObject, gameObject)) continue;
                // A second entry for the same GameObject fails the capture rather than picking
                // one.
                if (entry is not null) return false;
                entry = candidate;
            }
            // The count is compared again after the scan, so a list whose length changed during it
            // fails.
            if (entry is null || !entry._enabled || weapons.Count != count) return false;
            var weaponData = data._meleeWeaponData;
            if (!Native(weaponData)) return false;
            var captured = new SourceCapture(weapon, actor, network, entity, attachment, weapons, entry, data, weaponData);
            if (!float.IsFinite(captured.OriginalDamage) || !float.IsFinite(captured.RemainingDamage)
                || !float.IsFinite(captured.AccumulatedDamage) || !float.IsFinite(captured.Weight)
                || !Finite(captured.Center) || !Finite(captured.Velocity) || !Finite(captured._effectVelocity)) return false;
            capture = captured;
            return true;
        }

        internal bool IsWeapon(global::Sons.Gameplay.MeleeWeapon weapon) => Same(_weapon, weapon);
        /// <summary>
        /// Compares only identities, counts, type, class, status effects, original damage and
        /// weight; remaining and accumulated damage, impact id, positions, velocity, animation hash
        /// and action state are not compared.
        /// </summary>
        internal bool MatchesActivation(SourceCapture? other)
        {
            return other is not null && Same(_weapon, other._weapon) && Same(_weaponObject, other._weaponObject)
                && Same(_actor, other._actor) && Same(_network, other._network) && Same(_entity, other._entity)
                && Same(_attachment, other._attachment) && Same(_weapons, other._weapons) && Same(_entry, other._entry)
                && Same(_data, other._data) && Same(_weaponData, other._weaponData)
                && SameOptional(_statusEffects, other._statusEffects)
                && StatusEffectCount == other.StatusEffectCount && SameOptional(_actorClasses, other._actorClasses)
                && ActorTypeId == other.ActorTypeId
                && ActorClassId == other.ActorClassId && _weaponCount == other._weaponCount
                && ActorInstanceId == other.ActorInstanceId && WeaponInstanceId == other.WeaponInstanceId
                && ActorNetworkId == other.ActorNetworkId && MeleeType == other.MeleeType
                && IsDemonic == other.IsDemonic
                && Bits(OriginalDamage, other.OriginalDamage) && Bits(Weight, other.Weight);
        }

        /// <summary>
        /// Re-reads the live chain against this capture without requiring melee to be active,
        /// covering the stable fields plus every back-link, Bolt ownership, frozen state and
        /// network id.
        /// </summary>
        internal bool IsActivationCurrent()
        {
            return Live(_weapon) && _weapon.isActiveAndEnabled && _weapon.GetInstanceID() == WeaponInstanceId
                && Live(_weaponObject) && Same(_weapon.gameObject, _weaponObject)
                && Live(_actor) && _actor.isActiveAndEnabled && !_actor._isDead && _actor.GetInstanceID() == ActorInstanceId
                && (int)_actor._id == ActorTypeId && Same(_weapon._ownerActor, _actor)
                && Live(_network)
                && Same(_actor._actorNetworked, _network) && Same(_network._vailActor, _actor)
                && Live(_entity) && _entity.isAttached && Same(_network._entity, _entity)
                && Same(_entity._entity, _attachment) && _attachment.IsOwner && !_attachment.IsFrozen
                && Same(_attachment.UnityObject, _entity) && _attachment.NetworkId.PackedValue == ActorNetworkId
                && Same(_actor._meleeWeapons, _weapons) && _weapons.Count == _weaponCount
                && Native(_entry) && _entry._enabled && Same(_entry._gameObject, _weaponObject)
                && Same(_weapon._cachedImpactData, _data) && Same(_data._sender, _weapon)
                && Same(_data._meleeWeaponData, _weaponData) && Bits(_data._originalRawDamage, OriginalDamage)
                && (int)_data._type == MeleeType && _data._isDemonic == IsDemonic
                && Bits(_weaponData.Weight, Weight) && SameOptional(_data._statusEffects, _statusEffects)
                && ReadStatusEffectCount(_statusEffects) == StatusEffectCount
                && SameOptional(VailTypes._typeToClass, _actorClasses)
                && (ActorClassId is null || (Native(_actorClasses) && ActorTypeId >= 0
                    && ActorTypeId < _actorClasses!.Length && (int)_actorClasses[ActorTypeId] == ActorClassId.Value));
        }

        /// <summary>
        /// Recaptures from the same weapon and data with melee required and compares every field,
        /// floats and vectors by bit pattern. Any change since capture, such as remaining damage
        /// falling from 25 to 20 or the center moving, makes it stale.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!TryCapture(_weapon, _data, out var current, true) || current is null) return false;
            return Same(_weaponObject, current._weaponObject) && Same(_actor, current._actor)
                && Same(_network, current._network) && Same(_entity, current._entity)
                && Same(_attachment, current._attachment) && Same(_weapons, current._weapons)
                && Same(_entry, current._entry) && Same(_weaponData, current._weaponData)
                && SameOptional(_actionAsset, current._actionAsset) && SameOptional(_action, current._action)
                && SameOptional(_actionTarget, current._actionTarget)
                && SameOptional(_statusEffects, current._statusEffects)
                && SameOptional(_actorClasses, current._actorClasses)
                && ActorTypeId == current.ActorTypeId
                && ActorClassId == current.ActorClassId && StatusEffectCount == current.StatusEffectCount
                && _weaponCount == current._weaponCount
                && _actionFlags == current._actionFlags && ActorInstanceId == current.ActorInstanceId
                && WeaponInstanceId == current.WeaponInstanceId && ActorNetworkId == current.ActorNetworkId
                && AnimationStateHash == current.AnimationStateHash
                && HasRunningAction == current.HasRunningAction && NativeImpactId == current.NativeImpactId
                && MeleeType == current.MeleeType && IsDemonic == current.IsDemonic
                && Bits(OriginalDamage, current.OriginalDamage) && Bits(RemainingDamage, current.RemainingDamage)
                && Bits(AccumulatedDamage, current.AccumulatedDamage) && Bits(Weight, current.Weight)
                && Bits(Center, current.Center) && Bits(Velocity, current.Velocity)
                && Bits(_effectVelocity, current._effectVelocity);
        }

        /// <summary>
        /// Null input gives 0; a non-native object, a failed cast, a negative count or an exception
        /// gives null.
        /// </summary>
        private static int? ReadStatusEffectCount(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? effects)
        {
            if (effects is null) return 0;
            if (!Native(effects)) return null;
            try
            {
                var contents = effects.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<global::Sons.Gameplay.StatusEffect>>();
                if (!Native(contents)) return null;
                int count = contents!.Count;
                return count < 0 ? null : count;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Previous contact scope and depth held by Harmony between BeforeContact and FinishContact;
    /// Entered is false when no scope was pushed.
    /// </summary>
    private struct ContactState(bool entered, ContactScope? previous, int previousDepth)
    {
        internal bool Entered = entered;
        internal ContactScope? Previous = previous;
        internal int PreviousDepth = previousDepth;
    }
}
