/*
 * Watches native hit events produced by BoltPlayerSetup.SendPlayerHit for one server-owned player
 * carrier, so accepted hits can be handed to a combat owner and migration can wait until they
 * drain. Harmony hooks run in sequence: BeforeProducer opens a ProducerScope and reserves a
 * NativeEvent with a captured Origin, FinishCreate pins the HitPlayer that HitPlayer.Create
 * returns, BeforeSend and FinishSend confirm that Send appended exactly that event to the dispatch
 * queue, and FinishProducer closes the scope and abandons records that were never queued. Outside
 * code then calls TryDispatch for each dispatched event, which turns a matching record into an
 * AcceptedHit, and drains those through TryTake while ReadDrainState reports progress. The Owners
 * and Events tables, the reservation count and the scope chain are static, shared by every owner,
 * and used only from the thread recorded at install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using Sons.Ai.Vail;
using Sons.Events;
using Sons.Weapon;
using UnityEngine;
using Event = Bolt.Event;

namespace Dortelio.Sons;

/// <summary>
/// Owns the exact Sons combat producer for one hosted forwarded carrier.
/// Damage/physics outcomes must stay local until completion is reported, but
/// already accepted work is continuously retained so migration cannot cancel it.
/// </summary>
internal sealed class PlayerCombatIngress : IDisposable
{
    /// <summary>
    /// BeforeProducer fails the owner once this many reservations are outstanding, and does not
    /// start a new one, so accepted work is never dropped to make room.
    /// </summary>
    private const int MaximumPendingPerOwner = 64;
    /// <summary>
    /// Global budget counted as Events.Count plus _uncreatedReservations across all owners;
    /// BeforeProducer prunes collected events once before it refuses.
    /// </summary>
    private const int MaximumEventLifetimes = 2048;
    /// <summary>
    /// Keyed by the BoltPlayerSetup native pointer, which BeforeProducer looks up from the hooked
    /// call's instance; TryBind allows at most 128 entries.
    /// </summary>
    private static readonly Dictionary<nint, PlayerCombatIngress> Owners = new();
    /// <summary>
    /// Keyed by the native HitPlayer pointer. A consumed record stays here, holding only its weak
    /// handle, until PruneCollectedEvents sees that the object is gone.
    /// </summary>
    private static readonly Dictionary<nint, NativeEvent> Events = new();
    /// <summary>
    /// Scratch list so PruneCollectedEvents can collect keys first and remove them afterwards,
    /// because a Dictionary cannot be changed while it is enumerated.
    /// </summary>
    private static readonly List<nint> CollectedEvents = new();
    /// <summary>
    /// Records whose factory has not returned an event yet; they use the lifetime budget before
    /// they appear in Events.
    /// </summary>
    private static int _uncreatedReservations;
    private readonly Queue<AcceptedHit> _accepted = new();
    private readonly PlayerBridge _bridge;
    private readonly BoltPlayerSetup _setup;
    private readonly BoltEntity _target;
    private readonly global::Bolt.Entity _attachment;
    private readonly DamageController _controller;
    private readonly Il2CppSystem.Delegate _callback;
    /// <summary>
    /// Raised once per reservation in BeforeProducer and lowered only by AbandonObservation or
    /// TryTake, so a dispatched hit still counts until the owner takes it.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Number of SendPlayerHit calls for this owner currently on the stack; ReadDrainState and
    /// Dispose both wait for zero.
    /// </summary>
    private int _producerDepth;
    /// <summary>
    /// Per-owner hit numbering; TryDispatch increments it with checked arithmetic, so an overflow
    /// throws into its catch.
    /// </summary>
    private ulong _sequence;
    /// <summary>
    /// Start of the stall window for ReadDrainState; reset when pending goes from zero to one, on
    /// each dispatch and on each take.
    /// </summary>
    private long _lastProgress = Stopwatch.GetTimestamp();
    private bool _retired, _disposed;

    /// <summary>
    /// Fail keeps only the first message, so later failures cannot overwrite the cause; any value
    /// makes ReadDrainState reject.
    /// </summary>
    internal string? Failure { get; private set; }
    internal Guid Migration => _bridge.Plan.Id;
    internal ulong TargetNetworkId { get; }
    internal int PendingCount => _pending;

    /// <summary>
    /// The controller and its _impactReceivers delegate are captured now so HasNativeReceiver can
    /// later detect a rebound receiver by comparing native pointers.
    /// </summary>
    private PlayerCombatIngress(PlayerBridge bridge, BoltPlayerSetup setup, BoltEntity target)
    {
        _bridge = bridge; _setup = setup; _target = target;
        _attachment = target._entity; _controller = setup._damageController;
        _callback = _controller?._impactReceivers; TargetNetworkId = _attachment.NetworkId.PackedValue;
    }

    /// <summary>
    /// Binds only on a live server bridge whose current target is the same native object as the
    /// setup's entity and game object, is owned locally and carries the bridge's network id. No
    /// other owner may already hold the same bridge or attachment, and the receiver must route to
    /// this setup. On success the owner is registered by setup pointer and follows the bridge's
    /// retirement. Exceptions become a false result with the message in detail.
    /// </summary>
    internal static bool TryBind(PlayerBridge bridge, BoltPlayerSetup? exactSetup,
        HarmonySupportSnapshot? support, Action<string>? warning, out PlayerCombatIngress? owner,
        out string detail)
    {
        owner = null;
        detail = "Native hit ingress needs installed producer hooks and the exact migrated server carrier.";
        if (bridge?.IsServer != true || bridge.IsDisposed) return false;
        // Install runs its body once per process; if it failed, _installed stays false and this
        // and every later bind return false.
        Install(support, warning);
        if (!OnThread || !_installed || !Live(exactSetup) ||
            Owners.Count >= 128 || Owners.ContainsKey(exactSetup!.Pointer)) return false;
        try
        {
            if (!bridge.TryReadCurrentTarget(out BoltEntity target) || !Live(target) ||
                !Same(exactSetup._entity, target) || !Same(exactSetup.gameObject, target.gameObject) ||
                !Native(target._entity) || !target._entity.IsOwner ||
                target._entity.NetworkId.PackedValue != bridge.NetworkId) return false;
            // Rejects a second owner for the same bridge or the same Bolt attachment, so each
            // tracked hit belongs to a single owner.
            foreach (PlayerCombatIngress existing in Owners.Values)
                if (existing._bridge == bridge || Same(existing._attachment, target._entity)) return false;
            PlayerCombatIngress created = new PlayerCombatIngress(bridge, exactSetup, target);
            if (!created.CurrentTarget() || !created.HasNativeReceiver()) return false;
            Owners.Add(exactSetup.Pointer, created);
            // After retirement CurrentTarget is false, so later productions fail this owner
            // instead of being tracked; Dispose removes this handler.
            bridge.Retired += created.Retire;
            owner = created;
            detail = "Exact native producer bound; the parent must connect dispatch and drain accepted hits into its combat owner.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Native hit ingress binding refused: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns true when the event is tracked and is or already was turned into an AcceptedHit, and
    /// false for untracked events. A consumed event returns true without a second enqueue. A
    /// tracked event whose pipeline or payload does not match fails the owner and is abandoned.
    /// </summary>
    internal static bool TryDispatch(Event? value)
    {
        if (Events.Count == 0 || !OnThread || !Native(value) ||
            !Events.TryGetValue(value!.Pointer, out NativeEvent? record) || !record.IsSameObject(value.Pointer)) return false;
        if (record.Consumed) return true;
        PlayerCombatIngress owner = record.Owner;
        try
        {
            // Dispatch is accepted only after FinishSend confirmed the enqueue, FinishProducer saw
            // the producer exit, and the payload snapshot taken at Send still matches field by
            // field.
            if (!record.Queued || !record.ProducerExited || record.Payload == null ||
                !record.Payload.Matches(value))
            {
                owner.Fail("Native hit dispatch lost its exact producer, enqueue or immutable event identity.");
                AbandonObservation(record);
                return false;
            }
            AcceptedHit accepted = new(owner, checked(++owner._sequence),
                record.AcceptedAtTimestamp, record.Origin!, record.Payload);
            owner._accepted.Enqueue(accepted);
            // Marked consumed before storage is freed so a repeated TryDispatch returns true
            // early; _pending is not lowered here but in TryTake.
            record.Consumed = true;
            owner._lastProgress = Stopwatch.GetTimestamp();
            try
            {
                // Dispatch already owns the native event; retire ours before the original clears and frees it.
                value!.FreeStorage();
            }
            catch (Exception exception)
            {
                owner.Fail("Accepted hit storage release is uncertain: " + exception.GetType().Name);
            }
            // Only the weak handle remains, so the event can be collected while
            // PruneCollectedEvents can still recognise it; the cleared references leave the record
            // holding no managed objects.
            record.ReleaseStrongRoot(); record.Owner = null!; record.Origin = null!; record.Payload = null!;
            return true;
        }
        catch (Exception exception)
        {
            owner?.Fail("Native hit owner dispatch could not be retained: " + exception.Message);
            // If the hit was already queued before the exception, it stays accepted and true is
            // returned; AbandonObservation would ignore a consumed record anyway.
            if (record.Consumed) return true;
            AbandonObservation(record);
            return false;
        }
    }
    /// <summary>
    /// Hands out hits in dispatch order; the decrement here balances the increment made when the
    /// production was reserved. Hits stay takeable after Failure is set, and only disposal stops
    /// it.
    /// </summary>
    internal bool TryTake(out AcceptedHit? hit)
    {
        RequireThread();
        hit = null;
        if (_disposed || _accepted.Count == 0) return false;
        hit = _accepted.Dequeue(); _pending--;
        _lastProgress = Stopwatch.GetTimestamp();
        return true;
    }

    /// <summary>
    /// A stall longer than five seconds with pending work sets Failure, which is sticky and turns
    /// every later call into Rejected, while TryTake keeps draining. Example: two pending hits and
    /// six seconds since the last progress gives Rejected; zero pending and no producer on the
    /// stack gives Ready.
    /// </summary>
    internal BoltMigrationAdmission ReadDrainState(out string? detail)
    {
        RequireThread();
        if (_pending != 0 && Stopwatch.GetTimestamp() - _lastProgress >
            5L * Stopwatch.Frequency) Fail("Native hit ingress has made no drain progress for five seconds; accepted work remains retained.");
        detail = Failure ?? (_disposed ? "Native hit ingress is disposed." : null);
        if (Failure != null || _disposed) return BoltMigrationAdmission.Rejected;
        if (_pending != 0 || _producerDepth != 0)
        {
            detail = "Waiting for native hit producers, dispatch and retained owner intake.";
            return BoltMigrationAdmission.Pending;
        }
        detail = "Native ingress drained; downstream combat completion must be checked separately.";
        return BoltMigrationAdmission.Ready;
    }

    /// <summary>
    /// Rechecks every identity captured at bind: server role, current peer, the bridge's current
    /// target, the live setup still pointing at that target, the same attached Bolt entity mapping
    /// back to it with local ownership, and an unchanged network id.
    /// </summary>
    private bool CurrentTarget() => !_retired && !_disposed && _bridge.IsServer && !_bridge.IsDisposed &&
        _bridge.Peer.IsCurrent && _bridge.TryReadCurrentTarget(out BoltEntity current) && Same(current, _target) &&
        Live(_setup) && Same(_setup._entity, _target) && Same(_setup.gameObject, _target.gameObject) &&
        _target.isAttached && Same(_target._entity, _attachment) && _attachment.IsOwner &&
        Same(_attachment.UnityObject, _target) && _attachment.NetworkId.PackedValue == TargetNetworkId;

    /// <summary>
    /// Raised by the bridge's Retired event; RequireThread throws if that event fires off the
    /// installed thread.
    /// </summary>
    private void Retire() { RequireThread(); _retired = true; }
    private void Fail(string detail) { if (Failure == null) Failure = detail; }
    /// <summary>
    /// _thread is recorded by Install just before any patch is applied, so hooks and owners work
    /// only on that thread.
    /// </summary>
    private static bool OnThread => Environment.CurrentManagedThreadId == _thread;
    private static void RequireThread()
    {
        if (!OnThread) throw new InvalidOperationException("Native hit ingress belongs to the installed game thread.");
    }
    /// <summary>
    /// Throws instead of dropping hits while any reservation is pending or a producer is still on
    /// the stack; a repeated call returns early. Pruning afterwards releases handles of consumed
    /// events that have since been collected.
    /// </summary>
    public void Dispose()
    {
        RequireThread(); if (_disposed) return;
        if (_pending != 0 || _producerDepth != 0)
            throw new InvalidOperationException("Drain accepted native hits before disposing their ingress owner.");
        _bridge.Retired -= Retire; Owners.Remove(_setup.Pointer);
        _disposed = true; PruneCollectedEvents();
    }

    /// <summary>
    /// Ignores consumed or already abandoned records. Otherwise it returns an unused factory
    /// reservation, removes the Events entry only if it is still this record, lowers the owner's
    /// pending count and frees both handles. The Abandoned flag makes the later hooks ignore a
    /// record their scope still references.
    /// </summary>
    private static void AbandonObservation(NativeEvent record)
    {
        if (record.Consumed || record.Abandoned) return;
        record.Abandoned = true;
        if (record.FactorySlotReserved) { _uncreatedReservations--; record.FactorySlotReserved = false; }
        if (record.EventPointer != IntPtr.Zero && Events.TryGetValue(record.EventPointer, out NativeEvent? current) &&
            ReferenceEquals(current, record)) Events.Remove(record.EventPointer);
        record.Owner._pending--; record.ReleaseRoots();
    }

    /// <summary>
    /// Removes only consumed records whose weak handle no longer resolves to their key, meaning the
    /// event object was collected; unconsumed records keep their strong handle and stay.
    /// </summary>
    private static void PruneCollectedEvents()
    {
        CollectedEvents.Clear();
        foreach (KeyValuePair<nint, NativeEvent> pair in Events)
            if (pair.Value.Consumed && !pair.Value.IsSameObject(pair.Key)) CollectedEvents.Add(pair.Key);
        foreach (nint pointer in CollectedEvents)
        {
            Events[pointer].ReleaseRoots();
            Events.Remove(pointer);
        }
        CollectedEvents.Clear();
    }
    /// <summary>
    /// Native rejects collected wrappers and null pointers; Live also uses Unity's object truth
    /// test, which is false for destroyed objects.
    /// </summary>
    private static bool Native(Il2CppObjectBase? value) => value is { WasCollected: false } && value.Pointer != IntPtr.Zero;
    /// <summary>
    /// Il2Cpp can hide the static type for the same transient native pointer.
    /// </summary>
    private static bool Live(UnityEngine.Object? value) => Native(value) && value;
    // Il2Cpp can hide the static type for the same transient native pointer.
    // Compare the native identity; the caller still owns lifetime validation.
    private static bool Same(Il2CppObjectBase? left, Il2CppObjectBase? right) =>
        Native(left) && Native(right) && left!.Pointer == right!.Pointer;

    /// <summary>
    /// Immutable hit handed to the combat owner: migration id and generation, the carrier
    /// identities and the sequence are read from the owner at dispatch, while the timestamp comes
    /// from the confirmed enqueue.
    /// </summary>
    internal sealed class AcceptedHit
    {
        internal PlayerCombatIngress Owner { get; }
        internal Guid Migration { get; }
        internal ulong MigrationGeneration { get; }
        internal BoltPlayerSetup TargetSetup { get; }
        internal BoltEntity Target { get; }
        internal global::Bolt.Entity TargetAttachment { get; }
        internal ulong TargetNetworkId { get; }
        internal ulong Sequence { get; }
        internal long AcceptedAtTimestamp { get; }
        internal Origin Source { get; }
        internal EventPayload Payload { get; }
        internal AcceptedHit(PlayerCombatIngress owner, ulong sequence,
            long acceptedAtTimestamp, Origin source, EventPayload payload)
        {
            Owner = owner; Migration = owner.Migration;
            MigrationGeneration = owner._bridge.Plan.Generation; TargetSetup = owner._setup;
            Target = owner._target; TargetAttachment = owner._attachment;
            TargetNetworkId = owner.TargetNetworkId; Sequence = sequence;
            AcceptedAtTimestamp = acceptedAtTimestamp; Source = source; Payload = payload;
        }
    }

    /// <summary>
    /// One production's lifecycle record: BeforeProducer reserves it, FinishCreate adds the event
    /// pointer, factory storage, meta and handles, BeforeSend adds the payload, FinishSend sets
    /// Queued, FinishProducer sets ProducerExited, and TryDispatch or AbandonObservation ends it.
    /// </summary>
    private sealed class NativeEvent
    {
        internal PlayerCombatIngress Owner = null!;
        internal Origin Origin = null!;
        internal EventPayload Payload = null!;
        internal IntPtr EventPointer, FactoryStorage, FactoryMeta;
        internal long AcceptedAtTimestamp;
        internal bool Queued, ProducerExited, Consumed, Abandoned;
        internal bool FactorySlotReserved;
        /// <summary>
        /// The strong handle keeps the event alive from creation until dispatch; the weak handle
        /// identifies the object without keeping it alive. Zero means no handle.
        /// </summary>
        internal IntPtr StrongRoot, WeakRoot;
        internal bool IsSameObject(nint pointer) => WeakRoot != 0 &&
            IL2CPP.il2cpp_gchandle_get_target(WeakRoot) == pointer;
        internal void ReleaseStrongRoot()
        {
            if (StrongRoot != 0) { IL2CPP.il2cpp_gchandle_free(StrongRoot); StrongRoot = 0; }
        }
        internal void ReleaseRoots()
        {
            ReleaseStrongRoot();
            if (WeakRoot != 0) { IL2CPP.il2cpp_gchandle_free(WeakRoot); WeakRoot = 0; }
        }
    }

    /// <summary>
    /// Snapshot of the chain an impact came from: data, sender, root transform and stimuli, the
    /// VailActor on the root, its networked component, BoltEntity and Bolt entity. Capture refuses
    /// any broken link, and StillMatchesProducer walks the chain again at Send.
    /// </summary>
    internal sealed class Origin
    {
        internal IImpactSender CallbackSender { get; }
        internal IImpactData Data { get; }
        internal IImpactSender DataSender { get; }
        internal Transform Root { get; }
        internal MonoBehaviour Stimuli { get; }
        internal VailActor Actor { get; }
        internal VailActorNetworked Network { get; }
        internal BoltEntity Entity { get; }
        internal global::Bolt.Entity Attachment { get; }
        internal int ActorInstanceId { get; }
        internal int ActorType { get; }
        internal VailActorClassId ActorClass { get; }
        internal ulong ActorNetworkId { get; }
        internal int ImpactId { get; }
        internal float AccumulatedDamage { get; }

        /// <summary>
        /// The scalars derived here (instance id, actor type, network id, impact id, accumulated
        /// damage) are the values StillMatchesProducer compares later.
        /// </summary>
        private Origin(IImpactSender callbackSender, IImpactData data, IImpactSender sender,
            Transform root, MonoBehaviour stimuli, VailActor actor, VailActorNetworked network,
            BoltEntity entity, global::Bolt.Entity attachment, VailActorClassId actorClass)
        {
            CallbackSender = callbackSender; Data = data; DataSender = sender; Root = root; Stimuli = stimuli;
            Actor = actor; Network = network; Entity = entity; Attachment = attachment;
            ActorClass = actorClass; ActorInstanceId = actor.GetInstanceID();
            ActorType = (int)actor._id; ActorNetworkId = attachment.NetworkId.PackedValue;
            ImpactId = data.GetUniqueId(); AccumulatedDamage = data.AccumulatedDamage;
        }

        /// <summary>
        /// Returns null unless every link is live and consistent: the actor type must index
        /// _typeToClass and map to a class other than MAX_COUNT, the networked component must point
        /// back to the actor, and the entity must be attached, locally owned, not frozen and have a
        /// nonzero network id. Example: _id 5 with a table of length 3 gives null.
        /// </summary>
        internal static Origin? Capture(IImpactSender callbackSender, IImpactData? data)
        {
            if (!Native(data)) return null;
            IImpactSender sender = data!.Sender; if (!Native(sender)) return null;
            Transform? root = sender.GetRootTransform(); MonoBehaviour? stimuli = sender.GetSourceStimuli();
            if (!Live(root) || !Live(stimuli)) return null;
            VailActor actor = root!.GetComponent<VailActor>(); if (!Live(actor)) return null;
            Il2CppStructArray<VailActorClassId> classes = VailTypes._typeToClass;
            int actorType = (int)actor._id;
            if (!Native(classes) || actorType < 0 || actorType >= classes.Length ||
                classes[actorType] == VailActorClassId.MAX_COUNT) return null;
            VailActorNetworked network = actor._actorNetworked;
            if (!Live(network) || !Same(network._vailActor, actor)) return null;
            BoltEntity entity = network._entity; if (!Live(entity) || !entity.isAttached) return null;
            global::Bolt.Entity attachment = entity._entity;
            if (!Native(attachment) || !attachment.IsOwner || attachment.IsFrozen ||
                !Same(attachment.UnityObject, entity) || attachment.NetworkId.PackedValue == 0UL) return null;
            return new Origin(callbackSender, data, sender, root, stimuli, actor, network,
                entity, attachment, classes[actorType]);
        }

        /// <summary>
        /// Called from BeforeSend; every reference is compared by native pointer and the damage by
        /// float bits, so any swap or change between production and Send returns false.
        /// </summary>
        internal bool StillMatchesProducer()
        {
            Il2CppStructArray<VailActorClassId> classes = VailTypes._typeToClass;
            return Native(Data) && Same(Data.Sender, DataSender) && Data.GetUniqueId() == ImpactId &&
                Bits(Data.AccumulatedDamage, AccumulatedDamage) && Same(DataSender.GetRootTransform(), Root) &&
                Same(DataSender.GetSourceStimuli(), Stimuli) && Live(Root) && Live(Stimuli) &&
                Live(Actor) && Actor.GetInstanceID() == ActorInstanceId && Same(Root.GetComponent<VailActor>(), Actor) &&
                (int)Actor._id == ActorType && Native(classes) && ActorType >= 0 && ActorType < classes.Length &&
                classes[ActorType] == ActorClass && Live(Network) && Same(Actor._actorNetworked, Network) &&
                Same(Network._vailActor, Actor) && Same(Network._entity, Entity) && Live(Entity) && Entity.isAttached &&
                Same(Entity._entity, Attachment) && Attachment.IsOwner && !Attachment.IsFrozen &&
                Same(Attachment.UnityObject, Entity) && Attachment.NetworkId.PackedValue == ActorNetworkId;
        }
    }

    /// <summary>
    /// Snapshot of the HitPlayer envelope pointers and fields taken at Send; TryDispatch uses
    /// Matches to confirm the event reached dispatch unchanged.
    /// </summary>
    internal sealed class EventPayload
    {
        private readonly nint _event, _storage, _meta, _target;
        internal int RoutingTargets { get; }
        internal ulong PayloadTargetNetworkId { get; }
        internal int Damage { get; }
        internal int ImpactType { get; }
        internal float Weight { get; }
        internal float BurnTime { get; }
        internal Vector3 AttackerPosition { get; }

        /// <summary>
        /// Throws unless the event has storage and meta, targets exactly the owner's attachment
        /// once, has no connections and is unreliable; BeforeSend catches this and fails the owner.
        /// </summary>
        internal EventPayload(HitPlayer hit, global::Bolt.Entity target)
        {
            if (!Native(hit.storage) || !Native(hit.Meta) || !Same(hit.TargetEntity, target) || hit.Targets != 1 ||
                hit.SourceConnection != null || hit.TargetConnection != null ||
                hit.Reliability != ReliabilityModes.Unreliable)
                throw new InvalidOperationException("Native HitPlayer factory envelope changed before Send.");
            _event = hit.Pointer; _storage = hit.storage.Pointer; _meta = hit.Meta.Pointer; _target = target.Pointer;
            RoutingTargets = hit.Targets; PayloadTargetNetworkId = hit.GetTargetNetworkIdValue().PackedValue;
            Damage = hit.Damage; ImpactType = hit.ImpactType; Weight = hit.Weight;
            BurnTime = hit.BurnTime; AttackerPosition = hit.AttackerPos;
        }

        /// <summary>
        /// A missing storage, meta or target gives a null pointer that cannot equal the stored one,
        /// so the result is false; floats are compared by bits.
        /// </summary>
        internal bool Matches(Event value)
        {
            if (!Native(value) || value.Pointer != _event || value.storage?.Pointer != _storage ||
                value.Meta?.Pointer != _meta || value.TargetEntity?.Pointer != _target || value.Targets != RoutingTargets ||
                value.SourceConnection != null || value.TargetConnection != null ||
                value.Reliability != ReliabilityModes.Unreliable) return false;
            HitPlayer? hit = value.TryCast<HitPlayer>(); if (!Native(hit)) return false;
            Vector3 attacker = hit!.AttackerPos;
            return hit.GetTargetNetworkIdValue().PackedValue == PayloadTargetNetworkId && hit.Damage == Damage &&
                hit.ImpactType == ImpactType && Bits(hit.Weight, Weight) && Bits(hit.BurnTime, BurnTime) &&
                Bits(attacker.x, AttackerPosition.x) && Bits(attacker.y, AttackerPosition.y) && Bits(attacker.z, AttackerPosition.z);
        }
    }

    /// <summary>
    /// One frame per hooked SendPlayerHit call, linked through Parent. Owner is set only for a
    /// bound call whose body runs, and Record only once a reservation exists.
    /// </summary>
    private sealed class ProducerScope
    {
        internal ProducerScope? Parent; internal PlayerCombatIngress? Owner;
        internal NativeEvent? Record;
    }
    /// <summary>
    /// Queue size and version seen before Send runs; FinishSend expects each to be exactly one
    /// higher afterwards.
    /// </summary>
    private sealed class SendScope
    {
        internal NativeEvent Record = null!;
        internal Il2CppSystem.Collections.Generic.Queue<Event> Queue = null!;
        internal int Count, Version;
    }
    /// <summary>
    /// Innermost open producer scope; a nested SendPlayerHit pushes its own frame so creations
    /// inside it do not attach to the outer record.
    /// </summary>
    [ThreadStatic] private static ProducerScope? _producer;
    private static bool _installAttempted, _installed;
    private static int _thread;
    /// <summary>
    /// Bitwise float equality: 0f and -0f differ, while NaNs with identical bits match.
    /// </summary>
    private static bool Bits(float left, float right) =>
        BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);
    /// <summary>
    /// Tries once per process and only on Windows x64 with a recognised game build and a Harmony
    /// support snapshot that allows patches. Every target is qualified before a Harmony instance
    /// exists, so a qualification throw patches nothing. Dispatch and FreeStorage are qualified but
    /// not patched because TryDispatch relies on them. A throw while patching triggers an unpatch
    /// attempt, leaves _installed false and reports a warning.
    /// </summary>
    private static void Install(HarmonySupportSnapshot? support, Action<string>? warning)
    {
        if (_installAttempted) return;
        _installAttempted = true;
        Harmony? harmony = null;
        try
        {
            if (support?.SafeForHarmonyPatches != true || !Loader.GameBuild.IsRecognized ||
                !OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64) return;
            global::System.Reflection.MethodInfo send = Qualify(typeof(BoltPlayerSetup),
                nameof(BoltPlayerSetup.SendPlayerHit), 53226384, false, typeof(void),
                typeof(IImpactSender), typeof(IImpactData));
            global::System.Reflection.MethodInfo create = Qualify(typeof(HitPlayer), nameof(HitPlayer.Create),
                9224672, true, typeof(HitPlayer), typeof(BoltEntity), typeof(EntityTargets));
            global::System.Reflection.MethodInfo enqueue = Qualify(typeof(Event), nameof(Event.Send),
                9743776, false, typeof(void));
            // Bolt's dispatch entry accepts every exposed event type. Its owner
            // decodes only the exact native HitPlayer; dispatcher ordering then
            // stays in Bolt's original join bounded by the event budget.
            Qualify(typeof(EventDispatcher), nameof(EventDispatcher.Dispatch), 9753952, true,
                typeof(void), typeof(Event));
            Qualify(typeof(Event), nameof(Event.FreeStorage), 9743328, false, typeof(void));
            BoltNativeLayout.Qualify();
            _thread = Environment.CurrentManagedThreadId; harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-player-combat-ingress");
            // SendPlayerHit gets a prefix and a finalizer that bracket the production scope,
            // Create a finalizer that binds its result, and Send a prefix and a finalizer that
            // confirm the enqueue.
            harmony.Patch(send, prefix: Hook(nameof(BeforeProducer)), finalizer: Hook(nameof(FinishProducer)));
            harmony.Patch(create, finalizer: Hook(nameof(FinishCreate)));
            harmony.Patch(enqueue, prefix: Hook(nameof(BeforeSend)), finalizer: Hook(nameof(FinishSend)));
            _installed = true;
        }
        catch (Exception exception)
        {
            try { harmony?.UnpatchSelf(); } catch (Exception) { }
            warning?.Invoke("Native player combat ingress producer unavailable: " + exception.Message);
        }
    }
    private static global::System.Reflection.MethodInfo Qualify(Type type, string name, int rva,
        bool isStatic, Type returns, params Type[] args)
    {
        return PlayerLifecycle.QualifyNative(type, name, rva, isStatic, returns, args);
    }
    /// <summary>
    /// Harmony runs higher-priority patches earlier; 900 is above its Normal level of 400.
    /// </summary>
    private static HarmonyMethod Hook(string name) => new(typeof(PlayerCombatIngress), name) { priority = 900 };

    /// <summary>
    /// Returns at once when nothing is bound and no scope is open. Any call made inside an open
    /// scope pushes a frame, even an untracked one, so nested creations stay separate. For a bound
    /// owner it raises the producer depth, then checks target, receiver, pending cap and lifetime
    /// budget before it reserves a record and captures the origin. A failed check only fails the
    /// owner; SendPlayerHit still runs.
    /// </summary>
    private static void BeforeProducer(BoltPlayerSetup __instance, IImpactSender __0,
        IImpactData __1, bool __runOriginal, out ProducerScope? __state)
    {
        __state = null;
        if (!_installed || !OnThread || (Owners.Count == 0 && _producer == null)) return;
        if (!BoltNetwork.isServer) return;
        PlayerCombatIngress? owner = null;
        bool retained = Native(__instance) && Owners.TryGetValue(__instance.Pointer, out owner);
        if (_producer == null && (!__runOriginal || !retained)) return;
        __state = new ProducerScope { Parent = _producer }; _producer = __state;
        if (!__runOriginal || !retained) return;
        __state.Owner = owner; owner!._producerDepth++;
        try
        {
            if (!owner.CurrentTarget() || !owner.HasNativeReceiver())
            {
                owner.Fail("The retained native hit producer changed its target or callback binding.");
                return;
            }
            if (owner._pending >= MaximumPendingPerOwner)
            {
                owner.Fail("Native hit reservations are full; no accepted native action was discarded.");
                return;
            }
            // A production is legitimately unobservable only between factory
            // return and dispatch. Count nonexistent factories so factory
            // failures cannot retain roots without bound; reconcile weak roots
            // first so old dispatches do not cancel current authoritative work.
            if (Events.Count + _uncreatedReservations >= MaximumEventLifetimes) PruneCollectedEvents();
            // Still over budget after pruning, so this production is not tracked and the owner
            // fails.
            if (Events.Count + _uncreatedReservations >= MaximumEventLifetimes)
            {
                owner.Fail("Native event lifetime tracking is full; owner activation is no longer qualified.");
                return;
            }
            NativeEvent record = new() { Owner = owner, FactorySlotReserved = true }; __state.Record = record;
            _uncreatedReservations++;
            // Only the timestamp reset is conditional; _pending++ runs on every path. Example:
            // pending 0 restarts the stall clock and becomes 1, while pending 3 becomes 4 on the
            // older clock.
            if (owner._pending == 0) owner._lastProgress = Stopwatch.GetTimestamp(); owner._pending++;
            Origin? origin = Origin.Capture(__0, __1);
            // An origin that cannot be captured abandons the reservation without failing the
            // owner, so that hit simply is not tracked.
            if (origin == null) { AbandonObservation(record); return; }
            record.Origin = origin;
        }
        catch (Exception exception)
        {
            owner.Fail("Native hit origin could not be retained: " + exception.Message);
            if (__state.Record != null) AbandonObservation(__state.Record);
        }
    }

    /// <summary>
    /// Binds Create's result to the innermost scope's record. It must be the first event for that
    /// record, target Everyone and the owner's entity, have the exact native HitPlayer class, and
    /// carry storage, meta and one target equal to the attachment. The incoming exception is
    /// returned unchanged, so Create's own errors still propagate.
    /// </summary>
    private static Exception? FinishCreate(BoltEntity __0, EntityTargets __1, HitPlayer __result,
        bool __runOriginal, Exception? __exception)
    {
        NativeEvent? record = _producer?.Record;
        if (record == null || record.Abandoned || record.Origin == null ||
            !OnThread || !__runOriginal || __exception != null) return __exception;
        try
        {
            if (record.EventPointer != IntPtr.Zero || __1 != EntityTargets.Everyone ||
                !Same(__0, record.Owner._target) || !Native(__result) ||
                IL2CPP.il2cpp_object_get_class(__result.Pointer) != Il2CppClassPointerStore<HitPlayer>.NativeClassPtr ||
                !Native(__result.storage) || !Native(__result.Meta) ||
                !Same(__result.TargetEntity, record.Owner._attachment) || __result.Targets != 1)
                throw new InvalidOperationException("SendPlayerHit did not create exactly one event for its retained target.");
            nint pointer = __result.Pointer;
            if (Events.TryGetValue(pointer, out NativeEvent? stale))
            {
                // Release only records whose IL2CPP object is really gone; a
                // live pointer reused here means the runtime exceeded its own
                // exclusive-lifetime contract and activation is unsafe.
                if (stale.IsSameObject(pointer)) throw new InvalidOperationException("Native HitPlayer factory reused a live event.");
                stale.ReleaseRoots(); Events.Remove(pointer);
            }
            record.EventPointer = pointer;
            record.FactoryStorage = __result.storage.Pointer; record.FactoryMeta = __result.Meta.Pointer;
            // The strong handle keeps the event alive until TryDispatch releases it; the weak
            // handle outlives that release to identify the object for IsSameObject.
            record.StrongRoot = IL2CPP.il2cpp_gchandle_new(pointer, false);
            record.WeakRoot = IL2CPP.il2cpp_gchandle_new_weakref(pointer, false);
            if (record.StrongRoot == 0 || record.WeakRoot == 0)
                throw new InvalidOperationException("Native HitPlayer lifetime could not be retained.");
            Events.Add(pointer, record);
            // Once the record sits in Events it counts there, so its factory reservation returns
            // to the budget.
            _uncreatedReservations--; record.FactorySlotReserved = false;
        }
        catch (Exception exception)
        {
            record.Owner.Fail("Native hit creation provenance failed: " + exception.Message);
            AbandonObservation(record);
        }
        return __exception;
    }

    /// <summary>
    /// Returns false, skipping Send's body, for a tracked event that is already queued or consumed,
    /// so a repeated Send cannot enqueue it twice. For the current scope's event it checks that the
    /// event, factory storage, meta, target and origin are unchanged, then builds the payload and
    /// records the dispatch queue's size and version. Any other event passes through untouched.
    /// </summary>
    private static bool BeforeSend(Event __instance, bool __runOriginal, out SendScope? __state)
    {
        __state = null;
        if (!_installed || !OnThread || !Native(__instance)) return true;
        if (Events.TryGetValue(__instance.Pointer, out NativeEvent? existing) &&
            existing.IsSameObject(__instance.Pointer) && (existing.Queued || existing.Consumed)) return false;
        NativeEvent? record = _producer?.Record;
        if (!__runOriginal || record == null || record.Abandoned || record.Origin == null ||
            record.EventPointer != __instance.Pointer) return true;
        try
        {
            if (!record.IsSameObject(__instance.Pointer) || !record.Owner.CurrentTarget() ||
                __instance.storage?.Pointer != record.FactoryStorage ||
                __instance.Meta?.Pointer != record.FactoryMeta || !record.Origin.StillMatchesProducer())
                throw new InvalidOperationException("Native sender, impact data or target changed before Send.");
            HitPlayer? hit = __instance.TryCast<HitPlayer>();
            if (!Native(hit)) throw new InvalidOperationException("Native factory result is not HitPlayer.");
            record.Payload = new EventPayload(hit!, record.Owner._attachment);
            Il2CppSystem.Collections.Generic.Queue<Event> queue = EventDispatcher._dispatchQueue;
            // The queue must be the exact native generic Queue class with a nonnegative size
            // before its fields are read in FinishSend.
            if (!Native(queue) || queue._size < 0 || IL2CPP.il2cpp_object_get_class(queue.Pointer) !=
                Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.Queue<Event>>.NativeClassPtr)
                throw new InvalidOperationException("Native event queue is unavailable.");
            __state = new SendScope { Record = record, Queue = queue, Count = queue._size, Version = queue._version };
        }
        // A payload provenance fault leaves the original Send native. The
        // record remains inert/retained and no owner completion is forged.
        catch (Exception exception) { record.Owner.Fail("Native hit send provenance failed: " + exception.Message); }
        return true;
    }

    /// <summary>
    /// Confirms that Send's body added exactly one element: size and version each rose by one, and
    /// the slot just before the tail holds this event. The buffer wraps, so with 8 slots a tail of
    /// 0 means slot 7 was written, and a tail of 3 means slot 2. Without confirmation the record
    /// stays unqueued and FinishProducer abandons it.
    /// </summary>
    private static Exception? FinishSend(bool __runOriginal, Exception? __exception, SendScope? __state)
    {
        if (__state == null) return __exception;
        NativeEvent record = __state.Record;
        try
        {
            Il2CppSystem.Collections.Generic.Queue<Event> queue = __state.Queue;
            Il2CppArrayBase<Event> slots = queue._array; int tail = queue._tail;
            if (!__runOriginal || __exception != null || !Same(EventDispatcher._dispatchQueue, queue) ||
                queue._size != __state.Count + 1 || queue._version != __state.Version + 1 || !Native(slots) ||
                slots.Length == 0 || tail < 0 || tail >= slots.Length ||
                slots[tail == 0 ? slots.Length - 1 : tail - 1]?.Pointer != record.EventPointer)
                throw new InvalidOperationException("The original Send did not append the exact native event once.");
            record.Queued = true;
            record.AcceptedAtTimestamp = Stopwatch.GetTimestamp();
        }
        catch (Exception exception)
        {
            record.Owner.Fail("Native hit enqueue is unconfirmed: " + exception.Message);
        }
        return __exception;
    }

    /// <summary>
    /// Marks the record's producer as exited, abandons it quietly if nothing was created, and fails
    /// and abandons it if an event was created but its enqueue was not confirmed; queued records
    /// stay for TryDispatch. The finally block restores the producer depth and pops the scope chain
    /// on every path.
    /// </summary>
    private static Exception? FinishProducer(bool __runOriginal, Exception? __exception,
        ProducerScope? __state)
    {
        if (__state == null) return __exception;
        try
        {
            NativeEvent? record = __state.Record;
            if (record != null && !record.Abandoned)
            {
                record.ProducerExited = true;
                // A failed or suppressed producer cannot make the independent
                // queued event disappear. Keep accepted hits drainable while
                // withholding any successful completion semantics from this
                // explicit May-fall-through producer hook.
                if (!__runOriginal || __exception != null)
                    record.Owner.Fail("Native hit producer exited with suppression or an exception; accepted events still drain.");
                if (record.EventPointer == IntPtr.Zero) AbandonObservation(record);
                else if (!record.Queued)
                {
                    record.Owner.Fail("Native hit factory ran without a confirmed enqueue; native routing still owns any event.");
                    AbandonObservation(record);
                }
            }
        }
        finally
        {
            if (__state.Owner != null) __state.Owner._producerDepth--;
            if (!ReferenceEquals(_producer, __state)) __state.Owner?.Fail("Native hit producer scopes unwound out of order.");
            _producer = __state.Parent;
        }
        return __exception;
    }

    /// <summary>
    /// True only while the setup's controller and receiver delegate are the same native objects
    /// captured at bind. If the delegate carries an invocation array it must hold one entry that
    /// has no array of its own. The final delegate must target this setup and invoke a method named
    /// SendPlayerHit declared on BoltPlayerSetup, so impacts reach the hooked producer only through
    /// this carrier.
    /// </summary>
    private bool HasNativeReceiver()
    {
        DamageController? controller = _setup._damageController;
        if (!Live(controller) || !Same(controller, _controller) ||
            !Same(controller!._impactReceivers, _callback)) return false;
        Il2CppSystem.Delegate? callback = controller._impactReceivers;
        if (!Native(callback)) return false;
        Il2CppReferenceArray<Il2CppSystem.Delegate>? invocations =
            callback!.TryCast<Il2CppSystem.MulticastDelegate>()?.delegates;
        if (invocations != null)
        {
            if (!Native(invocations) || invocations.Length != 1) return false;
            callback = invocations[0];
            if (callback?.TryCast<Il2CppSystem.MulticastDelegate>()
                ?.delegates != null) return false;
        }
        if (!Native(callback) || !Same(callback!.Target, _setup)) return false;
        Il2CppSystem.Reflection.MethodInfo? method = callback.Method;
        return Native(method) && method!.Name == nameof(BoltPlayerSetup.SendPlayerHit) &&
            Same(method.DeclaringType, Il2CppType.Of<BoltPlayerSetup>());
    }
}
