/*
 * Keeps a transaction-numbered account of one player's held-only item: count, native Amount, hack
 * flags and a representative item instance. The account changes only through reserve, dispatch,
 * receipt and settled completion. Snapshots are captured twice from the native
 * HeldOnlyItemController and compared by SHA-256 fingerprint and native pointers. An approved
 * fingerprint admits one authority per bridge into a static table. Each change is a single pending
 * Mutation: its NativeCommand must pass ShapeValid, its NativeReceipt drops must equal the
 * reserved outgoing entries, and it commits only against an observation carrying the receipt's
 * after-fingerprint. Identity drift, a save-load change or an unconfirmed effect sets
 * FailureReason, after which Current-gated calls refuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>Exact held-only inventory account.</summary>
    public sealed class PlayerHeldOnlyAuthority : IDisposable
    {
        /// <summary>
        /// Upper bound of 16 MiB for encoding and decoding NativeCommand and NativeReceipt
        /// payloads. EncodeNative throws rather than emit a larger one, and DecodeNative rejects
        /// empty or larger input before parsing.
        /// </summary>
        public const int MaximumNativeActionBytes = 16 * 1024 * 1024;
        /// <summary>
        /// One native catalog row. HeldCapacity is the number of held renderer objects for the
        /// item, because Capture sets it from the renderer array length. EachInstanceIsUnique is
        /// compared with the live definition at admission and on every identity check. JsonRequired
        /// makes decoding fail when any field is absent.
        /// </summary>
        public readonly record struct CatalogItem([property: JsonRequired] int ItemId, [property: JsonRequired] int HeldCapacity, [property: JsonRequired] bool EachInstanceIsUnique);

        /// <summary>
        /// Log drop forces read from the controller at capture. Validate requires Force to be
        /// finite and non-negative and UpForce to be finite. Commands, receipts and observations
        /// must carry the same profile as the authority.
        /// </summary>
        public readonly record struct DropConfiguration([property: JsonRequired] float Force, [property: JsonRequired] float UpForce);

        /// <summary>
        /// One authority per bridge. Admission refuses a bridge that already has an entry, and
        /// Current treats an authority that is no longer the mapped entry as stale.
        /// </summary>
        private readonly static Dictionary<PlayerBridge, PlayerHeldOnlyAuthority> Owners = new Dictionary<PlayerBridge, PlayerHeldOnlyAuthority>();
        /// <summary>
        /// Migration plan ids that have been admitted. Nothing removes ids from this set, Dispose
        /// included, so a plan id can be accepted at most once while the set lives, even after its
        /// authority retires.
        /// </summary>
        private readonly static HashSet<Guid> AcceptedMigrations = new HashSet<Guid>();
        private readonly PlayerBridge _bridge;
        /// <summary>
        /// _target is the Bolt entity pointer at admission, and a different current target fails
        /// IdentityCurrent. _thread is the creating thread: Current and HoldUnconfirmed refuse on
        /// any other thread, and Dispose throws there.
        /// </summary>
        private readonly nint _target; private readonly int _thread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Save-load counter at construction. Any later change makes IdentityCurrent false and,
        /// through OnSaveLifecycle, disposes the authority.
        /// </summary>
        private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
        /// <summary>
        /// Parallel arrays: _definitions[i] is the native ItemData resolved for _catalog[i].ItemId
        /// at admission. IdentityCurrent rechecks each pair against the item database.
        /// </summary>
        private readonly CatalogItem[] _catalog;
        private readonly global::Sons.Items.Core.ItemData[] _definitions;
        /// <summary>
        /// Committed state. _representative is the native instance standing for the held item,
        /// _representativeIdentity pins its pointers, and _instance is its captured module data.
        /// These fields are replaced together only in TryCompleteSettled.
        /// </summary>
        private HeldState _state;
        private global::Sons.Inventory.ItemInstance _representative;
        private RepresentativeIdentity _representativeIdentity;
        /// <summary>
        /// _pending is the single outstanding reservation, and no other reservation is accepted
        /// while it is set. _busy is raised during lift reservation and completion, so Current
        /// returns false for any nested call made while native objects are restored or compared.
        /// </summary>
        private PlayerInventoryBaseline.Entry _instance; private Mutation _pending; private bool _busy;

        /// <summary>
        /// Nothing in this class resets FailureReason. Once it is set, Current returns false, which
        /// freezes reads and every further step for the rest of the authority's life.
        /// </summary>
        public bool IsDisposed { get; private set; } public string FailureReason { get; private set; }
        public bool HasPendingCustody { get { return _pending != null; } }
        /// <summary>
        /// LastTransaction is the highest reserved number, including reservations later cancelled.
        /// A new reservation needs a number strictly above it.
        /// </summary>
        public ulong LastTransaction { get; private set; }
        /// <summary>
        /// Moves only in TryCompleteSettled, so it can lag LastTransaction while a reservation is
        /// pending or after a cancellation.
        /// </summary>
        internal ulong LastCommittedTransaction { get; private set; }
        public BoltMigrationPlan Plan { get { return _bridge.Plan; } }
        public DropConfiguration DropProfile { get; }
        /// <summary>
        /// Hex SHA-256 fingerprint of the snapshot admitted at creation, kept alongside the
        /// operator's reason for the admission.
        /// </summary>
        public string AcceptedBaselineFingerprint { get; }
        public string AcceptanceReason { get; }

        /// <summary>
        /// Reached only from TryAcceptUnverifiedExisting, which resolves the definitions and
        /// restores the representative first. Creating a RepresentativeIdentity here throws if a
        /// non-null representative is not alive or has more than 32 modules.
        /// </summary>
        private PlayerHeldOnlyAuthority(PlayerBridge bridge, nint target, Snapshot snapshot, string reason, global::Sons.Items.Core.ItemData[] definitions, global::Sons.Inventory.ItemInstance representative)
        {
            _bridge = bridge; _target = target; _catalog = snapshot.GetCatalog(); _definitions = definitions;
            _state = snapshot.State; _representative = representative; _instance = snapshot.InstanceEntry();
            DropProfile = snapshot.DropProfile; _representativeIdentity = representative == null ? null : new RepresentativeIdentity(representative);
            AcceptedBaselineFingerprint = snapshot.Fingerprint; AcceptanceReason = reason;
        }

        /// <summary>Explicitly accept only a same-SHA-256 independent server observation.</summary>
        public static bool TryAcceptUnverifiedExisting(PlayerBridge bridge, Snapshot snapshot, string approvedFingerprint, string operatorReason, out PlayerHeldOnlyAuthority owner, out string detail)
        {
            // Outputs are set to failure values first, so every early return leaves owner null and
            // a reason in detail.
            owner = null; detail = "Exact current server bridge and independent held-only baseline approval are required.";
            // Admission requires available roles and a recognized build, and a server-side bridge.
            // The snapshot must share the bridge's plan, and its fingerprint must equal the
            // approved one. The reason must be non-blank and at most 512 characters. The current
            // target must be readable, no authority may already be registered for the bridge, and
            // the plan id must not have been admitted before.
            if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || bridge?.IsServer != true || snapshot == null || snapshot.Plan != bridge.Plan ||
                snapshot.Fingerprint != approvedFingerprint || string.IsNullOrWhiteSpace(operatorReason) || operatorReason.Length > 512 ||
                !bridge.TryReadCurrentTarget(out BoltEntity target) || Owners.ContainsKey(bridge) || AcceptedMigrations.Contains(bridge.Plan.Id)) return false;
            // An exception from resolution, restore or identity capture becomes a rejection
            // detail. Owners, AcceptedMigrations and the events are touched only after every check
            // has passed.
            try
            {
                // GetCatalog returns a clone, so this array and the definitions built beside it
                // stay index-aligned with the snapshot's catalog.
                CatalogItem[] catalog = snapshot.GetCatalog(); var definitions = new global::Sons.Items.Core.ItemData[catalog.Length];
                for (int index = 0; index < catalog.Length; index++)
                {
                    // Each catalog id must resolve to a live definition with the same id and
                    // uniqueness flag on this server. HeldCapacity is not compared here.
                    global::Sons.Items.Core.ItemData live = global::Sons.Items.Core.ItemDatabaseManager.ItemById(catalog[index].ItemId);
                    Require(Alive(live) && live.Id == catalog[index].ItemId && live._eachInstanceIsUnique == catalog[index].EachInstanceIsUnique,
                        "Accepted held-only catalog does not match this server's native item database.");
                    definitions[index] = live;
                }
                PlayerInventoryBaseline.Entry entry = snapshot.InstanceEntry();
                // With no module data in the snapshot, no representative is restored. Otherwise
                // one is obtained from PlayerInventoryBaseline.RestoreInstance using the
                // snapshot's entry.
                global::Sons.Inventory.ItemInstance representative = entry == null ? null : PlayerInventoryBaseline.RestoreInstance(entry);
                var ownerCandidate = new PlayerHeldOnlyAuthority(bridge, target.Pointer, snapshot, operatorReason, definitions, representative);
                // The new object is checked against the live bridge, target pointer, save-load
                // counter and item database before it becomes visible in Owners.
                Require(ownerCandidate.IdentityCurrent(), "Player or item identity changed during held-only admission.");
                // Registration, migration-id recording and event subscription happen together.
                // Dispose later undoes the table entry and the subscriptions but keeps the
                // migration id.
                Owners.Add(bridge, ownerCandidate); AcceptedMigrations.Add(bridge.Plan.Id);
                bridge.Retired += ownerCandidate.Dispose; SaveLifecycle.Lifecycle += ownerCandidate.OnSaveLifecycle;
                owner = ownerCandidate; detail = "Explicitly approved held-only custody accepted; native action/receipt integration is still required."; return true;
            }
            catch (Exception exception) { detail = "Held-only admission rejected: " + exception.Message; return false; }
        }

        /// <summary>
        /// Returns committed state only when settled. Any pending reservation, dispatched or not,
        /// makes this return false.
        /// </summary>
        public bool TryRead(PlayerBridge bridge, out HeldState state, out string detail)
        {
            state = default(HeldState); detail = "Held-only custody must be current, exclusively owned and settled for this exact actor.";
            if (!ReferenceEquals(bridge, _bridge) || !Current() || _pending != null) return false;
            state = _state; detail = "Accepted server custody and native Amount semantics are current."; return true;
        }

        /// <summary>
        /// Unlike TryRead, a pending reservation is allowed here. The state and transaction
        /// returned are the last committed ones, not the reserved after-state.
        /// </summary>
        internal bool TryReadSurvivalState(PlayerBridge bridge, out HeldState state, out ulong committedTransaction, out string detail)
        {
            state = default(HeldState); committedTransaction = 0; detail = "Survival requires this exact actor's current committed held-only custody.";
            if (!ReferenceEquals(bridge, _bridge) || !Current()) return false;
            state = _state; committedTransaction = LastCommittedTransaction;
            detail = "Committed server amount captured; any reserved native action remains pending."; return true;
        }

        /// <summary>
        /// Thread, disposal, failure and busy checks come first and have no side effects. A failed
        /// or unreadable ownership or identity check records FailureReason, which then makes every
        /// later call return false too.
        /// </summary>
        private bool Current()
        {
            if (Environment.CurrentManagedThreadId != _thread || IsDisposed || FailureReason != null || _busy) return false;
            try
            {
                if (Owners.TryGetValue(_bridge, out PlayerHeldOnlyAuthority current) && ReferenceEquals(current, this) && IdentityCurrent()) return true;
                FailureReason = "Held-only actor/world/catalog or representative instance identity changed.";
            }
            catch (Exception exception) { FailureReason = "Held-only identity is unreadable: " + exception.GetType().Name + "."; }
            return false;
        }

        /// <summary>
        /// Side-effect-free identity test. It requires the same save-load count, a current
        /// server-side peer and the same target pointer. Each catalog definition must still be
        /// alive, still be the database entry for its id, and keep its uniqueness flag. The
        /// representative's pinned pointers must be unchanged; with no recorded instance, the
        /// representative and its identity must both be null.
        /// </summary>
        private bool IdentityCurrent()
        {
            if (IsDisposed || _load != SaveLifecycle.State.BeforeLoadCount || !_bridge.Peer.IsCurrent || !_bridge.IsServer ||
                !_bridge.TryReadCurrentTarget(out BoltEntity target) || target.Pointer != _target) return false;
            for (int index = 0; index < _catalog.Length; index++)
            {
                global::Sons.Items.Core.ItemData live = _definitions[index];
                if (!Alive(live) || live.Id != _catalog[index].ItemId || global::Sons.Items.Core.ItemDatabaseManager.ItemById(live.Id)?.Pointer != live.Pointer ||
                    live._eachInstanceIsUnique != _catalog[index].EachInstanceIsUnique) return false;
            }
            return _instance == null ? _representative == null && _representativeIdentity == null
                : _representativeIdentity != null && _representativeIdentity.Matches(_representative) && _representative._itemID == _instance.ItemId;
        }

        /// <summary>
        /// Content counterpart of IdentityCurrent. The representative's module data must still
        /// match _instance, so module changes made elsewhere are caught even when every pointer is
        /// unchanged.
        /// </summary>
        private bool RepresentativeStateCurrent()
        {
            return _instance == null ? _representative == null : PlayerInventoryBaseline.MatchesInstance(_instance, _representative);
        }

        /// <summary>
        /// Every lifecycle event is handled the same way: a changed load counter or a lost current
        /// peer retires the authority.
        /// </summary>
        private void OnSaveLifecycle(SaveLifecycleEvent change)
        {
            if (_load != SaveLifecycle.State.BeforeLoadCount || !_bridge.Peer.IsCurrent) Dispose();
        }

        /// <summary>
        /// Idempotent on the game thread and throws on any other. A pending reservation is not
        /// cleared. It is recorded as a failure, and the representative fields are then left in
        /// place; they are cleared only when nothing is pending.
        /// </summary>
        public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Dispose held-only authority on its game thread.");
            if (IsDisposed) return; IsDisposed = true;
            if (_pending != null && FailureReason == null) FailureReason = "Retired with unresolved held-only custody; no refund or replay is authorized.";
            // The entry is removed only while it still points at this object, so a stale instance
            // cannot unregister another authority for the same bridge.
            if (Owners.TryGetValue(_bridge, out PlayerHeldOnlyAuthority current) && ReferenceEquals(current, this)) Owners.Remove(_bridge);
            _bridge.Retired -= Dispose; SaveLifecycle.Lifecycle -= OnSaveLifecycle;
            if (_pending == null) { _instance = null; _representative = null; _representativeIdentity = null; }
        }

        /// <summary>
        /// Returns 0 for an id not in the catalog, including the empty ids 0 and -1. Validate and
        /// the reserve methods use that 0 to reject unknown items.
        /// </summary>
        private static int Capacity(CatalogItem[] catalog, int itemId)
        { foreach (var item in catalog) if (item.ItemId == itemId) return item.HeldCapacity; return 0; }
        /// <summary>
        /// Native Amount rule: with PlaceFullLoadHack the amount is the item's full capacity,
        /// otherwise the raw count. Example with capacity 5: count 2 gives Amount 2, or 5 with the
        /// hack set. With the hack set and count 0, Amount is still 5.
        /// </summary>
        private static int EffectiveAmount(CatalogItem[] catalog, int itemId, int count, bool fullLoad)
        { return fullLoad ? Capacity(catalog, itemId) : count; }
        /// <summary>
        /// The wrapper must be non-null and not collected, and the Unity object must also convert
        /// to true, which excludes destroyed objects whose wrapper still exists.
        /// </summary>
        private static bool Alive(UnityEngine.Object value) { return value != null && !value.WasCollected && (bool)value; }
        /// <summary>
        /// Validation throws through Require, so callers that wrap steps in try/catch turn the
        /// message into their detail text.
        /// </summary>
        private static void Require(bool value, string detail) { if (!value) throw new InvalidOperationException(detail); }
        /// <summary>
        /// Knockdown and swimming drops share drop-all semantics: the whole load leaves, and
        /// DropCount equals the count held before the drop.
        /// </summary>
        internal static bool IsForcedDrop(MutationKind kind) { return kind == MutationKind.KnockDownDrop || kind == MutationKind.SwimmingDrop; }

        /// <summary>
        /// Reserves picking up one more unit. The reserved representative is a new instance
        /// restored from the donor's captured modules, not the donor object itself.
        /// </summary>
        public bool TryReserveLift(ulong transaction, global::Sons.Inventory.ItemInstance item, out Mutation mutation, out string detail)
        {
            mutation = null; detail = "A fresh server-authorized lift, exact donor instance and idle held-only account are required.";
            if (!CanReserve(transaction) || item == null || item.WasCollected) return false;
            // Raised before the native restore, so nested Current calls fail until the finally
            // block clears it. Every return inside the try passes through that finally.
            _busy = true;
            try
            {
                int itemId = item._itemID; int capacity = Capacity(_catalog, itemId);
                // Example with capacity 5: holding 3 of the same item passes, and holding 5 passes
                // only with InfiniteHack. Holding 2 of another item, an uncatalogued item, or a
                // donor whose definition is not the database's current one returns false.
                if (capacity == 0 || (_state.Count != 0 && _state.ItemId != itemId) || (_state.Count >= capacity && !_state.InfiniteHack) || !Alive(item.Data) ||
                    global::Sons.Items.Core.ItemDatabaseManager.ItemById(itemId)?.Pointer != item.Data.Pointer) return false;
                var entry = new PlayerInventoryBaseline.Entry { ItemId = itemId, Modules = PlayerInventoryBaseline.CaptureModules(item), ModuleState = PlayerInventoryBaseline.CaptureModuleState(item) };
                global::Sons.Inventory.ItemInstance representative = PlayerInventoryBaseline.RestoreInstance(entry);
                // Rechecked after RestoreInstance: the donor must still match its captured entry,
                // and the account's identity and module state must be unchanged. Otherwise this
                // throws before _pending is touched.
                Require(PlayerInventoryBaseline.MatchesInstance(entry, item) && IdentityCurrent() && RepresentativeStateCurrent(), "Lift donor or held-only account changed during reservation.");
                // Example: count 3 with capacity 5 gives 4. Count 5 with InfiniteHack gives
                // Clamp(6, 1, 5) = 5, so the count stays at capacity while Amount is recomputed by
                // the full-load rule.
                int count = Math.Clamp(_state.Count + 1, 1, capacity);
                var after = new HeldState(itemId, count, EffectiveAmount(_catalog, itemId, count, _state.PlaceFullLoadHack), _state.InfiniteHack, _state.PlaceFullLoadHack);
                mutation = Reserve(transaction, MutationKind.Lift, after, false, representative, entry);
                detail = "Lift custody reserved; donor remains reserved until exact settled effect completion."; return true;
            }
            catch (Exception exception) { detail = "Held-only lift reservation rejected: " + exception.Message; return false; }
            finally { _busy = false; }
        }

        /// <summary>
        /// Reserves placing or dropping one unit. Without drop, the representative and its module
        /// data carry over unchanged. With drop, the remaining stack is represented by a fresh
        /// default instance, or by none when the count reaches zero.
        /// </summary>
        public bool TryReservePutDown(ulong transaction, bool drop, out Mutation mutation, out string detail)
        {
            mutation = null; detail = "A fresh approved put-down and positive settled held-only custody are required.";
            if (!CanReserve(transaction) || _state.Count <= 0) return false;
            // One is subtracted unless the last unit is placed, not dropped, with InfiniteHack
            // set. Example: count 1 with InfiniteHack placed stays 1, the same with drop goes to
            // 0, and count 3 goes to 2 either way.
            int count = _state.Count - (!drop && _state.InfiniteHack && _state.Count <= 1 ? 0 : 1);
            HeldState after = _state with { Count = count, Amount = EffectiveAmount(_catalog, _state.ItemId, count, _state.PlaceFullLoadHack) };
            global::Sons.Inventory.ItemInstance representative = _representative; PlayerInventoryBaseline.Entry instance = _instance;
            if (drop)
            {
                // Creating the default instance may throw. That rejects the reservation before
                // anything is recorded.
                try { CreateDefaultRepresentative(_state.ItemId, count, out representative, out instance); }
                catch (Exception exception) { detail = "Drop representative unavailable: " + exception.Message; return false; }
            }
            mutation = Reserve(transaction, MutationKind.PutDown, after, drop, representative, instance);
            // Set after Reserve while _instance is still the pre-change entry, so the single
            // outgoing entry is the module data of the unit being put down.
            mutation.Outgoing = new[] { _instance };
            detail = "Put-down custody reserved; native callbacks, renderer delay and destination effects remain pending."; return true;
        }

        /// <summary>
        /// Uses the same count rule as put-down but keeps the representative even when dropping.
        /// NativeCommand.DropCount is 0 for Remove, so the receipt must carry no drop effects.
        /// </summary>
        public bool TryReserveRemove(ulong transaction, bool drop, out Mutation mutation, out string detail)
        {
            mutation = null; detail = "A fresh removal and positive settled held-only custody are required.";
            if (!CanReserve(transaction) || _state.Count <= 0) return false;
            int count = _state.Count - (!drop && _state.InfiniteHack && _state.Count <= 1 ? 0 : 1);
            HeldState after = _state with { Count = count, Amount = EffectiveAmount(_catalog, _state.ItemId, count, _state.PlaceFullLoadHack) };
            mutation = Reserve(transaction, MutationKind.Remove, after, drop, _representative, _instance);
            mutation.Outgoing = new[] { _instance };
            detail = "Native removal reserved; destination retains its own custody reservation."; return true;
        }

        /// <summary>
        /// Public entry for a requested drop-all; forced drops use the internal path with their own
        /// kinds.
        /// </summary>
        public bool TryReserveDropAll(ulong transaction, out Mutation mutation, out string detail)
        { return TryReserveWholeLoad(transaction, MutationKind.DropAll, out mutation, out detail); }

        internal bool TryReserveForcedDrop(ulong transaction, MutationKind kind, out Mutation mutation, out string detail)
        {
            mutation = null; detail = "A concrete knockdown or swimming transition must own this forced drop.";
            // Returns false without reserving when the kind is neither KnockDownDrop nor
            // SwimmingDrop, leaving the default detail set above.
            return IsForcedDrop(kind) && TryReserveWholeLoad(transaction, kind, out mutation, out detail);
        }

        /// <summary>
        /// Reserves dropping the whole raw count. There is one outgoing entry per held unit: the
        /// first is the current representative's data and the rest share one entry captured from a
        /// fresh default instance. Example: count 3 gives [current, default, default]. The
        /// after-state keeps ItemId with Count 0 and clears the representative.
        /// </summary>
        private bool TryReserveWholeLoad(ulong transaction, MutationKind kind, out Mutation mutation, out string detail)
        {
            mutation = null; detail = "A fresh drop-all and positive settled held-only custody are required.";
            if (!CanReserve(transaction) || _state.Count <= 0) return false;
            try
            {
                var outgoing = new PlayerInventoryBaseline.Entry[_state.Count]; outgoing[0] = _instance;
                if (outgoing.Length > 1)
                {
                    // Only the entry is kept and the default instance is discarded. This runs only
                    // when more than one unit is held.
                    CreateDefaultRepresentative(_state.ItemId, 1, out _, out PlayerInventoryBaseline.Entry entry);
                    for (int index = 1; index < outgoing.Length; index++) outgoing[index] = entry;
                }
                HeldState after = _state with { Count = 0, Amount = EffectiveAmount(_catalog, _state.ItemId, 0, _state.PlaceFullLoadHack) };
                mutation = Reserve(transaction, kind, after, true, null, null); mutation.Outgoing = outgoing;
                detail = "Entire raw held load reserved; each delayed outgoing effect must be captured."; return true;
            }
            catch (Exception exception) { detail = "Drop-all reservation rejected: " + exception.Message; return false; }
        }

        /// <summary>
        /// Count 0 yields no instance and no entry. Otherwise a new instance of the id is created
        /// and its module data captured.
        /// </summary>
        private static void CreateDefaultRepresentative(int id, int count, out global::Sons.Inventory.ItemInstance item, out PlayerInventoryBaseline.Entry entry)
        {
            item = count == 0 ? null : new global::Sons.Inventory.ItemInstance(id);
            entry = item == null ? null : new PlayerInventoryBaseline.Entry { ItemId = id, Modules = PlayerInventoryBaseline.CaptureModules(item), ModuleState = PlayerInventoryBaseline.CaptureModuleState(item) };
        }

        /// <summary>
        /// Changes only the two hack flags and the derived Amount; item, count and representative
        /// stay. ShapeValid for Settings requires exactly that.
        /// </summary>
        public bool TryReserveSettings(ulong transaction, bool infiniteHack, bool placeFullLoadHack, out Mutation mutation, out string detail)
        {
            mutation = null; detail = "A fresh trusted settings decision and idle held-only account are required.";
            if (!CanReserve(transaction)) return false;
            HeldState after = _state with { InfiniteHack = infiniteHack, PlaceFullLoadHack = placeFullLoadHack, Amount = EffectiveAmount(_catalog, _state.ItemId, _state.Count, placeFullLoadHack) };
            mutation = Reserve(transaction, MutationKind.Settings, after, false, _representative, _instance);
            detail = "Exact held-only settings reserved; not applied to native source yet."; return true;
        }

        /// <summary>
        /// Shared gate for every reservation: a current, settled account, active gameplay, and a
        /// transaction that is non-zero and above LastTransaction. Example: after 7 is reserved,
        /// only 8 or higher is accepted, even if 7 was cancelled. A module-content change found
        /// here sets FailureReason and so blocks everything after.
        /// </summary>
        private bool CanReserve(ulong transaction)
        {
            if (!Current() || !_bridge.IsGameplayActive || _pending != null || transaction == 0 || transaction <= LastTransaction) return false;
            try
            {
                if (RepresentativeStateCurrent()) return true;
                FailureReason = "Held-only representative module state changed outside its custody owner.";
            }
            catch (Exception exception) { FailureReason = "Held-only module state is unreadable: " + exception.GetType().Name + "."; }
            return false;
        }

        /// <summary>
        /// Marks the transaction as used and makes the mutation the only pending one; callers have
        /// already passed CanReserve.
        /// </summary>
        private Mutation Reserve(ulong transaction, MutationKind kind, HeldState after, bool drop, global::Sons.Inventory.ItemInstance representative, PlayerInventoryBaseline.Entry entry)
        {
            var mutation = new Mutation(this, transaction, kind, after, drop, representative, entry);
            LastTransaction = transaction; return _pending = mutation;
        }

        /// <summary>
        /// Guards the move to dispatched. The committed representative must still match its module
        /// data, and a reserved representative must still match both its pinned identity and its
        /// reserved entry. A mismatch records FailureReason through HoldUnconfirmed and so freezes
        /// the account.
        /// </summary>
        internal bool TryMarkDispatched(Mutation mutation)
        {
            if (!Current() || !Owns(mutation) || mutation.Dispatched) return false;
            try
            {
                if (!RepresentativeStateCurrent() || (mutation.Instance != null && (mutation.Identity == null || !mutation.Identity.Matches(mutation.Representative) ||
                    !PlayerInventoryBaseline.MatchesInstance(mutation.Instance, mutation.Representative))))
                { HoldUnconfirmed(mutation, "Reserved held-only representative changed before dispatch."); return false; }
            }
            catch (Exception exception) { HoldUnconfirmed(mutation, "Reserved held-only representative is unreadable: " + exception.GetType().Name + "."); return false; }
            mutation.Dispatched = true; return true;
        }

        /// <summary>
        /// Cancellation works only before dispatch. A dispatched reservation stays pending until it
        /// is completed.
        /// </summary>
        internal bool TryCancelUndispatched(Mutation mutation)
        {
            if (!Current() || !Owns(mutation) || mutation.Dispatched) return false;
            // LastTransaction is not rolled back, so the cancelled number cannot be reused.
            _pending = null; return true;
        }

        /// <summary>
        /// Commits a dispatched mutation whose receipt is recorded. The observation must carry the
        /// receipt's after-fingerprint and the same plan and drop profile, and its decoded state
        /// and module data must equal the reserved after-state.
        /// </summary>
        internal bool TryCompleteSettled(Mutation mutation, Snapshot observation, out string detail)
        {
            detail = "Completion requires the exact dispatched reservation and authenticated settled observation.";
            if (!Current() || !Owns(mutation) || !mutation.Dispatched || mutation.Receipt == null || observation == null || observation.Fingerprint != mutation.Receipt.After.Fingerprint ||
                observation.Plan != Plan || observation.DropProfile != DropProfile) return false;
            _busy = true;
            try
            {
                // Identity and module checks here still run on the pre-commit representative; the
                // fields are replaced only after every check passes.
                Require(observation.Matches(_catalog, mutation.After, mutation.Instance) && (mutation.Instance == null ? mutation.Representative == null
                    : mutation.Identity != null && mutation.Identity.Matches(mutation.Representative) && PlayerInventoryBaseline.MatchesInstance(mutation.Instance, mutation.Representative)) &&
                    IdentityCurrent() && RepresentativeStateCurrent(), "Native held-only completion disagrees with the reserved exact custody.");
                // State, representative, module entry and identity are replaced together, then the
                // pending reservation is cleared.
                _state = mutation.After; _representative = mutation.Representative; _instance = mutation.Instance; _representativeIdentity = mutation.Identity;
                LastCommittedTransaction = mutation.Transaction; _pending = null;
                detail = "Exact server held-only custody committed once."; return true;
            }
            catch (Exception exception) { FailureReason = detail = "Held-only completion uncertain; custody held, no refund/replay: " + exception.Message; return false; }
            finally { _busy = false; }
        }

        /// <summary>
        /// Records a failure only for the pending mutation's owner on its own thread. The new
        /// reason replaces any earlier FailureReason, and a blank reason becomes a generic one.
        /// </summary>
        internal void HoldUnconfirmed(Mutation mutation, string reason)
        {
            if (Environment.CurrentManagedThreadId != _thread || !Owns(mutation)) return;
            FailureReason = string.IsNullOrWhiteSpace(reason) ? "Held-only effect completion is unconfirmed." : reason;
        }

        /// <summary>
        /// A mutation counts as owned only while it is this authority's pending one and the
        /// authority is not disposed.
        /// </summary>
        private bool Owns(Mutation mutation)
        { return mutation != null && ReferenceEquals(mutation.Owner, this) && ReferenceEquals(_pending, mutation) && !IsDisposed; }

        /// <summary>
        /// Rebuilds a snapshot from committed state and module data and compares its fingerprint.
        /// Only a settled account with unchanged module content can match.
        /// </summary>
        internal bool MatchesSettledFingerprint(string fingerprint)
        { return Current() && _pending == null && RepresentativeStateCurrent() && MakeSnapshot(_state, _instance).Fingerprint == fingerprint; }

        /// <summary>
        /// True only when the committed representative exists and its module list is readable and
        /// empty.
        /// </summary>
        internal bool CanRouteDropModules
        {
            get
            {
                return Current() && RepresentativeStateCurrent() && _representative != null && !_representative.WasCollected &&
                    _representative._modules != null && !_representative._modules.WasCollected && _representative._modules.Count == 0;
            }
        }

        /// <summary>
        /// Publishes a drop's result to the replicated Bolt player state. It needs the exact
        /// recorded receipt, a put-down, drop-all or forced drop with Drop set, and zero strength
        /// gain. The restored server actor must be neither downed nor dying and must be the
        /// bridge's current target.
        /// </summary>
        internal bool TryPublishDropEquipment(Mutation mutation, NativeReceipt receipt, PlayerCarrier carrier, out string detail)
        {
            detail = "Held drop publication requires exact native custody and the actual restored server actor.";
            if (!Current() || !Owns(mutation) || !ReferenceEquals(mutation.Receipt, receipt) ||
                (mutation.Kind != MutationKind.PutDown && mutation.Kind != MutationKind.DropAll && !IsForcedDrop(mutation.Kind)) ||
                !mutation.Drop || receipt.StrengthGain != 0f || carrier == null || !carrier.TryReadRestoredServerStats(out PlayerStats stats) || !Alive(stats) ||
                stats._playerIsDowned || stats._dyingState != default(PlayerStats.DyingState) || !_bridge.TryReadCurrentTarget(out BoltEntity target) ||
                carrier.Entity?.Pointer != target.Pointer) return false;
            try
            {
                IPlayerState playerState = target.GetState<IPlayerState>();
                // The replicated state must still show the pre-mutation item, with a count between
                // 0 and the pre-mutation count, before it is overwritten.
                if (playerState == null || playerState.WasCollected || playerState.HeldOnlyItemId != mutation.Before.ItemId ||
                    playerState.HeldOnlyItemCount < 0 || playerState.HeldOnlyItemCount > mutation.Before.Count) return false;
                // Writes the after item id and the receipt's renderer count, then reads both back
                // and rechecks the account and stats object. A mismatch throws, and the catch
                // freezes the account through HoldUnconfirmed.
                playerState.HeldOnlyItemId = mutation.After.ItemId; playerState.HeldOnlyItemCount = receipt.BoltRendererCount;
                if (playerState.HeldOnlyItemId != mutation.After.ItemId || playerState.HeldOnlyItemCount != receipt.BoltRendererCount || !Current() ||
                    !carrier.TryReadRestoredServerStats(out PlayerStats current) || current.Pointer != stats.Pointer)
                    throw new InvalidOperationException("Held renderer publication lost its exact native state.");
                detail = "Native drop's zero-strength stat path and actual server held renderer publication confirmed."; return true;
            }
            catch (Exception exception) { HoldUnconfirmed(mutation, exception.Message); detail = FailureReason; return false; }
        }

        /// <summary>
        /// Builds the NativeCommand from the committed before-snapshot and the reserved
        /// after-snapshot, checks its shape, and marks the mutation dispatched. A dispatched
        /// mutation fails the checks at the top, so a second call returns false and the stored
        /// mutation.Command is the only command produced for it.
        /// </summary>
        public bool TryDispatchNative(Mutation mutation, out NativeCommand command, out string detail)
        {
            command = null; detail = "The exact fresh server reservation must be marked before one delivery attempt.";
            if (!Current() || !Owns(mutation) || mutation.Dispatched) return false;
            try
            {
                var candidate = new NativeCommand(mutation.Transaction, mutation.Kind, mutation.Drop, MakeSnapshot(_state, _instance), MakeSnapshot(mutation.After, mutation.Instance));
                if (!candidate.ShapeValid() || !TryMarkDispatched(mutation)) return false;
                mutation.Command = command = candidate;
                detail = "Native command dispatched once; retransmit this command, never repeat the reservation."; return true;
            }
            catch (Exception exception) { detail = "Held-only command unavailable: " + exception.Message; return false; }
        }

        /// <summary>
        /// The catalog is cloned into the document, so snapshots do not share the authority's
        /// array.
        /// </summary>
        private Snapshot MakeSnapshot(HeldState state, PlayerInventoryBaseline.Entry entry)
        {
            return new Snapshot(new Document { Plan = Plan, Catalog = (CatalogItem[])_catalog.Clone(), State = state, DropProfile = DropProfile, Modules = entry?.Modules, ModuleState = entry?.ModuleState });
        }

        /// <summary>
        /// The receipt must refer to the command's fingerprint, and its after-snapshot must equal
        /// the reserved after-state. Strength gain must be finite and non-negative, and zero except
        /// for lifts. The renderer count must lie in 0..After.Count.
        /// </summary>
        internal bool TryRecordNativeReceipt(Mutation mutation, NativeReceipt receipt, out string detail)
        {
            detail = "Exact dispatched held-only native receipt is required.";
            if (!Current() || !Owns(mutation) || mutation.Command == null || !mutation.Dispatched || receipt == null || receipt.Command.Fingerprint != mutation.Command.Fingerprint ||
                receipt.After.Plan != Plan || receipt.After.DropProfile != DropProfile || !receipt.After.Matches(_catalog, mutation.After, mutation.Instance) ||
                !float.IsFinite(receipt.StrengthGain) || receipt.StrengthGain < 0f || (mutation.Kind != MutationKind.Lift && receipt.StrengthGain != 0f) ||
                receipt.BoltRendererCount < 0 || receipt.BoltRendererCount > mutation.After.Count) return false;
            // Drops are compared by position with mutation.Outgoing, and their number must equal
            // DropCount, so for lifts, settings and removes the loop does not run. Each drop must
            // carry its own index and the same item id, module state and module data as its
            // outgoing entry.
            NativeDropEffect[] drops = receipt.GetDrops();
            if (drops.Length != mutation.Command.DropCount) return false;
            for (int index = 0; index < drops.Length; index++)
            {
                PlayerInventoryBaseline.Entry outgoing = mutation.Outgoing[index]; NativeDropEffect drop = drops[index];
                if (drop == null || drop.Index != index || drop.ItemId != outgoing.ItemId || drop.ModuleState != outgoing.ModuleState ||
                    !PlayerInventoryBaseline.JsonEqual(drop.NativeModuleSaveData, outgoing.Modules)) return false;
            }
            // A repeated delivery is accepted only when its receipt fingerprint equals the first
            // one, and the first recorded receipt is kept.
            if (mutation.Receipt != null) return mutation.Receipt.Fingerprint == receipt.Fingerprint;
            mutation.Receipt = receipt;
            detail = "Native source completion retained; donor/destination, equipment and stat receipts remain separate."; return true;
        }

        /// <summary>
        /// Kind is cast to int in the command fingerprint, so reordering these values changes
        /// fingerprints.
        /// </summary>
        public enum MutationKind { Lift, PutDown, Settings, Remove, DropAll, KnockDownDrop, SwimmingDrop }
        /// <summary>Everything native <c>HeldOnlyItemController</c> derives from count.</summary>
        public readonly record struct HeldState([property: JsonRequired] int ItemId, [property: JsonRequired] int Count, [property: JsonRequired] int Amount,
            [property: JsonRequired] bool InfiniteHack, [property: JsonRequired] bool PlaceFullLoadHack)
        {
            /// <summary>
            /// Derived from Count alone and excluded from JSON, so it does not affect fingerprints.
            /// </summary>
            [JsonIgnore] public bool HasItem { get { return Count > 0; } }
        }

        /// <summary>
        /// Immutable, validated held-only document together with its serialized JSON bytes and
        /// SHA-256 fingerprint. Locally captured snapshots also hold the native pointers read
        /// during capture, and only those can pass LocalMatches. Decoded observations have none.
        /// </summary>
        public sealed class Snapshot
        {
            public const int MaximumBytes = 1024 * 1024;
            private readonly Document _document;
            /// <summary>
            /// Fingerprint is the uppercase hex SHA-256 of the serialized bytes, so byte-identical
            /// serialized documents give equal fingerprints.
            /// </summary>
            private readonly byte[] _bytes; public string Fingerprint { get; } private readonly nint[] _identities;
            private readonly int _thread; private readonly int _load;
            public BoltMigrationPlan Plan { get { return _document.Plan; } }
            public HeldState State { get { return _document.State; } }
            public DropConfiguration DropProfile { get { return _document.DropProfile; } }
            public string NativeModuleSaveData { get { return _document.Modules; } }
            public PlayerInventoryModuleState ModuleState { get { return _document.ModuleState; } }

            /// <summary>
            /// Validate runs before anything is stored, so an invalid document throws from the
            /// constructor. The thread and load counter recorded here gate TryValidateSource.
            /// </summary>
            internal Snapshot(Document document, nint[] identities = null)
            { Validate(document); _document = document; _identities = identities; _thread = Environment.CurrentManagedThreadId; _load = SaveLifecycle.State.BeforeLoadCount;
              // The size bound is checked after serialization and throws rather than shorten the
              // data.
              _bytes = JsonSerializer.SerializeToUtf8Bytes(document); Require(_bytes.Length <= MaximumBytes, "Held-only snapshot exceeds its bound; nothing was truncated.");
              Fingerprint = Convert.ToHexString(SHA256.HashData(_bytes)); }
            /// <summary>
            /// Both methods return copies, so callers cannot alter the fingerprinted bytes or the
            /// catalog.
            /// </summary>
            public byte[] Export() { return (byte[])_bytes.Clone(); }
            public CatalogItem[] GetCatalog() { return (CatalogItem[])_document.Catalog.Clone(); }
            /// <summary>
            /// Decodes external bytes in steps. The size is bounded, then a depth-16 preflight
            /// parse rejects duplicate property names and deserialization rejects unknown members.
            /// Finally the plan is checked and the constructor runs full Validate. The result
            /// carries no native identities.
            /// </summary>
            public static bool TryReadObservation(BoltMigrationPlan plan, byte[] bytes, out Snapshot snapshot, out string detail)
            {
                snapshot = null; detail = "A complete held-only observation for the exact migration is required.";
                try {
                    Require(plan.IsValid && bytes != null && bytes.Length > 0 && bytes.Length <= MaximumBytes, detail);
                    using (JsonDocument check = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 })) ValidateJson(check.RootElement);
                    var document = JsonSerializer.Deserialize<Document>(bytes, JsonReadOptions);
                    Require(document != null && document.Plan == plan, detail); snapshot = new Snapshot(document); detail = "Held-only observation decoded; no custody has been accepted."; return true;
                } catch (Exception exception) { detail = "Held-only observation rejected: " + exception.Message; return false; }
            }

            /// <summary>
            /// Captures the source player's account while its lifecycle is paused and inventory
            /// ingress is fenced. The inventory and controller must sit under the lifecycle root
            /// and belong to each other, and two back-to-back captures must agree in fingerprint
            /// and native pointers.
            /// </summary>
            public static bool TryCaptureSource(BoltMigrationPlan plan, PlayerLifecycle lifecycle, TheForest.Items.Inventory.PlayerInventory inventory, out Snapshot snapshot, out string detail)
            {
                snapshot = null; detail = "An exact paused source lifecycle and its native held-only controller are required.";
                if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized) return false;
                try
                {
                    Require(plan.IsValid && lifecycle != null && lifecycle.IsPaused && lifecycle.OriginalNetworkId == plan.OldNetworkId && Alive(lifecycle.Root) && Alive(inventory) &&
                        inventory.transform.IsChildOf(lifecycle.Root.transform) && PlayerLifecycle.IsInventoryIngressFenced(inventory, out bool fenced) && fenced, detail);
                    var controller = inventory.HeldOnlyItemController?.TryCast<TheForest.Items.Special.HeldOnlyItemController>();
                    Require(Alive(controller) && controller._player?.Pointer == inventory.Pointer && controller.transform.IsChildOf(lifecycle.Root.transform), detail);
                    Snapshot first = Capture(plan, inventory, controller); Snapshot second = Capture(plan, inventory, controller);
                    Require(lifecycle.IsPaused && first.LocalMatches(second), "Held-only custody changed during capture.");
                    snapshot = first; detail = "Raw held count, native Amount, initialized catalog and representative instance captured; still untrusted."; return true;
                }
                catch (Exception exception) { detail = "Held-only capture rejected: " + exception.Message; return false; }
            }

            /// <summary>
            /// Recaptures and compares with this snapshot. Only a locally captured snapshot,
            /// checked on its capture thread before any save-load change, can pass.
            /// </summary>
            public bool TryValidateSource(PlayerLifecycle lifecycle, TheForest.Items.Inventory.PlayerInventory inventory, out string detail)
            {
                detail = "Only the original same-world source observation can validate native identities.";
                if (_identities == null || Environment.CurrentManagedThreadId != _thread || _load != SaveLifecycle.State.BeforeLoadCount) return false;
                if (!TryCaptureSource(Plan, lifecycle, inventory, out Snapshot current, out detail)) return false;
                if (LocalMatches(current)) return true;
                detail = "Held-only source identity or state changed; do not retire the source."; return false;
            }

            /// <summary>
            /// Client-side counterpart: the bridge must not be the server, and the inventory and
            /// controller must belong to the local player's object. The bridge's target pointer is
            /// read before and after the double capture and must be the same.
            /// </summary>
            internal static bool TryCaptureRetained(PlayerBridge bridge, TheForest.Items.Inventory.PlayerInventory inventory, TheForest.Items.Special.HeldOnlyItemController controller, out Snapshot snapshot, out string detail)
            {
                snapshot = null; detail = "The exact current source bridge, retained inventory and held-only controller are required.";
                if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || bridge == null || bridge.IsServer || !bridge.TryReadCurrentTarget(out BoltEntity original)) return false;
                try
                {
                    Require(Alive(inventory) && Alive(controller) && Alive(TheForest.Utils.LocalPlayer.GameObject) && TheForest.Utils.LocalPlayer.Inventory?.Pointer == inventory.Pointer &&
                        inventory.transform.IsChildOf(TheForest.Utils.LocalPlayer.GameObject.transform) && controller.transform.IsChildOf(TheForest.Utils.LocalPlayer.GameObject.transform) &&
                        inventory.HeldOnlyItemController?.Pointer == controller.Pointer && controller._player?.Pointer == inventory.Pointer, detail);
                    Snapshot first = Capture(bridge.Plan, inventory, controller); Snapshot second = Capture(bridge.Plan, inventory, controller);
                    Require(first.LocalMatches(second) && bridge.TryReadCurrentTarget(out BoltEntity currentEntity) && currentEntity.Pointer == original.Pointer &&
                        TheForest.Utils.LocalPlayer.Inventory?.Pointer == inventory.Pointer, "Retained held-only identity changed during observation.");
                    snapshot = first; detail = "Exact retained held-only observation captured; native-effect completion is a separate requirement."; return true;
                }
                catch (Exception exception) { detail = "Retained held-only observation rejected: " + exception.Message; return false; }
            }

            /// <summary>
            /// Compares the fingerprint plus every captured native pointer in order. A snapshot
            /// without identities matches nothing, not even itself.
            /// </summary>
            private bool LocalMatches(Snapshot other)
            {
                return Fingerprint == other.Fingerprint && _identities != null && other._identities != null && _identities.AsSpan().SequenceEqual(other._identities);
            }
            /// <summary>
            /// Null-tolerant wrapper around LocalMatches.
            /// </summary>
            internal bool MatchesLocalCustody(Snapshot other) { return other != null && LocalMatches(other); }

            /// <summary>One frozen-owner read. Any change during sampling proves the disposable owner is stale.</summary>
            internal static bool TryCaptureGuarded(BoltMigrationPlan plan, TheForest.Items.Inventory.PlayerInventory inventory, TheForest.Items.Special.HeldOnlyItemController controller, out Snapshot snapshot, out string detail)
            {
                snapshot = null; detail = "Guarded capture requires the actual frozen local controller and unchanged native identities.";
                if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || !plan.IsValid || !Alive(inventory) || !Alive(controller) ||
                    TheForest.Utils.LocalPlayer.Inventory?.Pointer != inventory.Pointer || !PlayerLifecycle.IsInventoryIngressFenced(inventory, out bool fenced) || !fenced) return false;
                try { Snapshot first = Capture(plan, inventory, controller); Snapshot second = Capture(plan, inventory, controller);
                    if (!first.LocalMatches(second)) return false; snapshot = first; return true; }
                catch (Exception exception) { detail = "Guarded held capture rejected: " + exception.Message; return false; }
            }

            /// <summary>
            /// Reads the native controller into a Document and an ordered pointer list. The list
            /// starts with inventory, controller and record array. For each record it adds the
            /// record, its definition, its renderer array and every renderer. Last come the held
            /// instance, its module list and each module.
            /// </summary>
            private static Snapshot Capture(BoltMigrationPlan plan, TheForest.Items.Inventory.PlayerInventory inventory, TheForest.Items.Special.HeldOnlyItemController controller)
            {
                // The catalog must have between 1 and 256 records; each record's renderer array
                // length (1..8192) becomes its capacity.
                var records = controller._heldOnlyItems; Require(records != null && !records.WasCollected && records.Length > 0 && records.Length <= 256, "Native held-only catalog is unavailable.");
                var catalog = new CatalogItem[records.Length]; var identities = new List<nint> { inventory.Pointer, controller.Pointer, records.Pointer };
                for (int index = 0; index < catalog.Length; index++)
                {
                    var record = records[index]; Require(record != null && !record.WasCollected, "Native controller catalog entry is unavailable.");
                    global::Sons.Items.Core.ItemData definition = record.GetItemCache(); var held = record._held;
                    Require(Alive(definition) && record._itemCache?.Pointer == definition.Pointer && definition.Id == record._itemId &&
                        global::Sons.Items.Core.ItemDatabaseManager.ItemById(definition.Id)?.Pointer == definition.Pointer && held != null && !held.WasCollected && held.Length > 0 && held.Length <= 8192, "Native controller catalog is not initialized or does not match ItemDatabaseManager.");
                    catalog[index] = new CatalogItem(definition.Id, held.Length, definition._eachInstanceIsUnique);
                    identities.Add(record.Pointer); identities.Add(definition.Pointer); identities.Add(held.Pointer);
                    for (int renderer = 0; renderer < held.Length; renderer++) { Require(Alive(held[renderer]), "A native held renderer object is unavailable."); identities.Add(held[renderer].Pointer); }
                }
                // A null held instance leaves module data null, and Validate then requires the
                // count to be 0.
                global::Sons.Inventory.ItemInstance item = controller._heldItemInstance; string modules = null; PlayerInventoryModuleState moduleState = null;
                if (item != null)
                {
                    Require(!item.WasCollected && item._itemID == controller._heldItemId && Alive(item.Data) && global::Sons.Items.Core.ItemDatabaseManager.ItemById(item._itemID)?.Pointer == item.Data.Pointer,
                        "Held representative instance does not match its native definition.");
                    modules = PlayerInventoryBaseline.CaptureModules(item); moduleState = PlayerInventoryBaseline.CaptureModuleState(item);
                    identities.Add(item.Pointer); identities.Add(item._modules.Pointer); foreach (var module in item._modules) identities.Add(module.Pointer);
                }
                // Amount and the hack flags are the controller's own values. The constructor
                // rejects them unless Amount follows the full-load rule over the captured catalog.
                var state = new HeldState(controller._heldItemId, controller._heldCount, controller.Amount, controller.InfiniteHack, controller.PlaceFullLoadHack);
                // Getters are compared with the raw fields, so any disagreement between them
                // rejects the capture.
                Require(controller.HasItem == state.HasItem && controller.HeldItem?.Pointer == item?.Pointer,
                    "Native held-only getters disagree with their captured fields.");
                // Ownership is checked again after all reads.
                Require(inventory.HeldOnlyItemController?.Pointer == controller.Pointer && controller._player?.Pointer == inventory.Pointer,
                    "Controller ownership changed during capture.");
                return new Snapshot(new Document
                {
                    Plan = plan, Catalog = catalog, State = state,
                    DropProfile = new DropConfiguration(controller._logDropForce, controller._logDropUpForce), Modules = modules, ModuleState = moduleState
                }, identities.ToArray());
            }

            /// <summary>
            /// No module data means no representative entry; the entry's item id is the held
            /// state's id.
            /// </summary>
            internal PlayerInventoryBaseline.Entry InstanceEntry()
            { return _document.Modules == null ? null : new PlayerInventoryBaseline.Entry { ItemId = State.ItemId, Modules = _document.Modules, ModuleState = _document.ModuleState }; }
            /// <summary>
            /// Compares decoded state, catalog contents in order, and representative data. Module
            /// JSON is compared through PlayerInventoryBaseline.JsonEqual rather than as strings.
            /// </summary>
            internal bool Matches(CatalogItem[] catalog, HeldState state, PlayerInventoryBaseline.Entry instance)
            {
                return State == state && _document.Catalog.AsSpan().SequenceEqual(catalog) && (instance == null
                    ? _document.Modules == null : _document.Modules != null && instance.ModuleState == _document.ModuleState && PlayerInventoryBaseline.JsonEqual(instance.Modules, _document.Modules));
            }
            /// <summary>
            /// Catalog rules: 1..256 rows, ids unique within 1..MaxItemId, capacity 1..8192. State
            /// rules: ItemId at least -1 and catalogued when positive, Count within 0..capacity,
            /// Amount by EffectiveAmount. Module data and state are both present or both absent,
            /// and present whenever Count is positive. ItemId 0 or -1 has capacity 0, so its Count
            /// must be 0 and it has no module data. Example: id 10 with capacity 5, Count 2 and
            /// PlaceFullLoadHack requires Amount 5.
            /// </summary>
            private static void Validate(Document document)
            {
                Require(document != null && document.Version == 2 && document.Plan.IsValid && document.Catalog != null &&
                    document.Catalog.Length > 0 && document.Catalog.Length <= 256, "Invalid held-only snapshot header/catalog.");
                Require(float.IsFinite(document.DropProfile.Force) && document.DropProfile.Force >= 0f && float.IsFinite(document.DropProfile.UpForce), "Invalid native held drop force configuration.");
                var identifiers = new HashSet<int>();
                foreach (CatalogItem item in document.Catalog) Require(item.ItemId > 0 && item.ItemId <= ServerInventory.MaxItemId && item.HeldCapacity > 0 && item.HeldCapacity <= 8192 && identifiers.Add(item.ItemId), "Held-only catalog contains invalid or ambiguous definitions.");
                HeldState state = document.State; int capacity = Capacity(document.Catalog, state.ItemId);
                Require(state.ItemId >= -1 && (state.ItemId <= 0 || capacity > 0) && state.Count >= 0 && state.Count <= capacity &&
                    state.Amount == EffectiveAmount(document.Catalog, state.ItemId, state.Count, state.PlaceFullLoadHack) &&
                    (document.Modules == null) == (document.ModuleState == null) && (state.Count == 0 || document.Modules != null) &&
                    (document.Modules == null || capacity > 0), "Invalid held-only state or missing representative instance.");
                if (document.Modules != null)
                {
                    // Module data must be at most 1 MiB of characters and a JSON array of depth up
                    // to 32 with no duplicate property names. ContainerVolume, when present, must
                    // be finite and non-negative, and the two limb fields must be both present or
                    // both absent.
                    Require(document.Modules.Length <= MaximumBytes, "Held-only module data exceeds its bound.");
                    using (JsonDocument modules = JsonDocument.Parse(document.Modules, new JsonDocumentOptions { MaxDepth = 32 }))
                    { ValidateJson(modules.RootElement); Require(modules.RootElement.ValueKind == JsonValueKind.Array, "Invalid held-only native module data.");
                        PlayerInventoryModuleState moduleState = document.ModuleState;
                        Require((!moduleState.ContainerVolume.HasValue || (float.IsFinite(moduleState.ContainerVolume.Value) && moduleState.ContainerVolume.Value >= 0f)) &&
                            moduleState.LimbIsFresh.HasValue == moduleState.LimbBloodReveal.HasValue, "Invalid held-only supplemental module data."); }
                }
            }

            /// <summary>
            /// Recursively rejects an object that repeats a property name (ordinal comparison) at
            /// any depth; scalars pass.
            /// </summary>
            internal static void ValidateJson(JsonElement value)
            {
                if (value.ValueKind == JsonValueKind.Object)
                {
                    var names = new HashSet<string>(StringComparer.Ordinal);
                    foreach (JsonProperty property in value.EnumerateObject()) { Require(names.Add(property.Name), "Duplicate snapshot property."); ValidateJson(property.Value); }
                }
                else if (value.ValueKind == JsonValueKind.Array) foreach (JsonElement item in value.EnumerateArray()) ValidateJson(item);
            }
        }
        /// <summary>
        /// Serialized form of a Snapshot. Version defaults to 2, and Validate accepts only 2.
        /// JsonRequired makes each property mandatory when decoding, while Validate accepts null
        /// for Modules and ModuleState.
        /// </summary>
        internal sealed class Document
        {
            [JsonRequired] public int Version { get; set; } = 2;
            [JsonRequired] public BoltMigrationPlan Plan { get; set; }
            [JsonRequired] public CatalogItem[] Catalog { get; set; }
            [JsonRequired] public HeldState State { get; set; }
            [JsonRequired] public DropConfiguration DropProfile { get; set; }
            [JsonRequired] public string Modules { get; set; }
            [JsonRequired] public PlayerInventoryModuleState ModuleState { get; set; }
        }
        /// <summary>Exclusively owned until completed or cancelled before dispatch; never cleared by dispatch, rejection or retirement.</summary>
        public sealed class Mutation
        {
            internal readonly PlayerHeldOnlyAuthority Owner; internal readonly global::Sons.Inventory.ItemInstance Representative;
            internal readonly RepresentativeIdentity Identity;
            internal readonly PlayerInventoryBaseline.Entry Instance;
            /// <summary>
            /// Command is set on dispatch and Receipt on the first matching receipt. Outgoing is
            /// set by put-down, remove and whole-load reservations.
            /// </summary>
            internal NativeCommand Command; internal NativeReceipt Receipt;
            internal PlayerInventoryBaseline.Entry[] Outgoing;
            public ulong Transaction { get; } public MutationKind Kind { get; } public HeldState Before { get; }
            public HeldState After { get; } public bool Drop { get; } public bool Dispatched { get; internal set; }
            public string NativeModuleSaveData { get { return Instance?.Modules; } }
            public PlayerInventoryModuleState ModuleState { get { return Instance?.ModuleState; } }
            internal Mutation(PlayerHeldOnlyAuthority owner, ulong transaction, MutationKind kind, HeldState after, bool drop, global::Sons.Inventory.ItemInstance representative, PlayerInventoryBaseline.Entry instance)
            { Owner = owner; Transaction = transaction; Kind = kind; Before = owner._state; After = after; Drop = drop; Representative = representative; Instance = instance;
              Identity = ReferenceEquals(representative, owner._representative) ? owner._representativeIdentity : representative == null ? null : new RepresentativeIdentity(representative); }
        }
        /// <summary>Lift/put-down/setting transition.</summary>
        public sealed class NativeCommand
        {
            public ulong Transaction { get; } public MutationKind Kind { get; } public bool Drop { get; }
            public Snapshot Before { get; } public Snapshot After { get; } public string Fingerprint { get; }
            /// <summary>
            /// Expected number of drop effects. Example: DropAll or a forced drop from count 4
            /// expects 4, and PutDown with drop expects 1. Lift, Settings, Remove and PutDown
            /// without drop expect 0.
            /// </summary>
            public int DropCount { get { return Kind == MutationKind.DropAll || IsForcedDrop(Kind) ? Before.State.Count : Kind == MutationKind.PutDown && Drop ? 1 : 0; } }
            internal NativeCommand(ulong transaction, MutationKind kind, bool drop, Snapshot before, Snapshot after)
            { Transaction = transaction; Kind = kind; Drop = drop; Before = before; After = after;
                // Hashes the ASCII text transaction:kind:drop:beforeFingerprint:afterFingerprint.
                // The transaction is in invariant digits, the kind is its integer and drop is 1 or
                // 0. Receipts refer to the command by this value.
                Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(transaction.ToString(CultureInfo.InvariantCulture) + ":" + ((int)kind) + ":" + (drop ? "1" : "0") + ":" + before.Fingerprint + ":" + after.Fingerprint))); }
            /// <summary>
            /// Both snapshots are decoded as observations for the given plan, so they carry no
            /// native identities; ShapeValid then decides whether the command is accepted.
            /// </summary>
            public static bool TryRead(BoltMigrationPlan plan, ulong transaction, MutationKind kind, bool drop, byte[] before, byte[] after, out NativeCommand command, out string detail)
            {
                command = null; detail = "A complete authenticated held-only command is required.";
                if (transaction == 0 || !Enum.IsDefined(kind) || !Snapshot.TryReadObservation(plan, before, out Snapshot old, out detail) || !Snapshot.TryReadObservation(plan, after, out Snapshot next, out detail)) return false;
                var candidate = new NativeCommand(transaction, kind, drop, old, next);
                if (!candidate.ShapeValid()) { detail = "Held-only command violates native count/settings semantics."; return false; }
                command = candidate; return true;
            }
            /// <summary>
            /// Checks that the before/after pair is a legal transition of Kind. Plan, drop profile
            /// and catalog must be equal. Settings may change only the flags and Amount. Other
            /// kinds must keep both flags. Lift adds one as in TryReserveLift and needs module data
            /// afterwards. The remaining kinds need a positive before-count and the same item id.
            /// </summary>
            internal bool ShapeValid()
            {
                CatalogItem[] catalog = Before.GetCatalog();
                if (Before.Plan != After.Plan || Before.DropProfile != After.DropProfile || !catalog.AsSpan().SequenceEqual(After.GetCatalog())) return false;
                HeldState old = Before.State, now = After.State;
                if (Kind == MutationKind.Settings) return !Drop && old.Count == now.Count && old.ItemId == now.ItemId && SameModules(Before, After);
                if (old.InfiniteHack != now.InfiniteHack || old.PlaceFullLoadHack != now.PlaceFullLoadHack) return false;
                if (Kind == MutationKind.Lift)
                {
                    int capacity = Capacity(catalog, now.ItemId);
                    return !Drop && capacity > 0 && (old.Count == 0 || old.ItemId == now.ItemId) && (old.Count < capacity || old.InfiniteHack) &&
                        now.Count == Math.Clamp(old.Count + 1, 1, capacity) && After.NativeModuleSaveData != null;
                }
                if (old.Count <= 0 || old.ItemId != now.ItemId) return false;
                // Whole-load kinds must end at zero with no module data.
                if (Kind == MutationKind.DropAll || IsForcedDrop(Kind)) return Drop && now.Count == 0 && After.NativeModuleSaveData == null;
                // Put-down and remove use the same count rule as the reservations. With drop,
                // PutDown has module data exactly when units remain; Remove and non-drop PutDown
                // keep module data unchanged.
                return now.Count == old.Count - (!Drop && old.InfiniteHack && old.Count <= 1 ? 0 : 1)
                    && (Kind != MutationKind.Remove && Drop ? (now.Count == 0 ? After.NativeModuleSaveData == null : After.NativeModuleSaveData != null) : SameModules(Before, After));
            }
            private static bool SameModules(Snapshot first, Snapshot second)
            {
                return first.ModuleState == second.ModuleState &&
                    (first.NativeModuleSaveData == null
                        ? second.NativeModuleSaveData == null
                        : second.NativeModuleSaveData != null && PlayerInventoryBaseline.JsonEqual(first.NativeModuleSaveData, second.NativeModuleSaveData));
            }
            /// <summary>
            /// Wraps the exported snapshot bytes in a version 1 document, size-bounded by
            /// EncodeNative.
            /// </summary>
            public byte[] Export() { return EncodeNative(new NativeCommandDocument { Transaction = Transaction, Kind = Kind, Drop = Drop, Before = Before.Export(), After = After.Export() }); }
            /// <summary>
            /// Reads the version 1 wrapper and passes its parts to the checked overload; exceptions
            /// become a rejection detail.
            /// </summary>
            public static bool TryRead(BoltMigrationPlan plan, byte[] bytes, out NativeCommand command, out string detail)
            { command = null; try
                { NativeCommandDocument d = DecodeNative<NativeCommandDocument>(bytes); Require(d.Version == 1, "Unsupported held-only native command version.");
                  return TryRead(plan, d.Transaction, d.Kind, d.Drop, d.Before, d.After, out command, out detail); }
              catch (Exception exception) { detail = "Held-only command rejected: " + exception.Message; return false; } }
        }
        /// <summary>Authenticated delayed physical object; carrier settlement remains separate.</summary>
        public sealed class NativeDropEffect
        {
            internal readonly global::Sons.Inventory.ItemInstance Item;
            internal readonly RepresentativeIdentity Identity;
            internal UnityEngine.Transform AudioTransform;
            public int Index { get; } public int ItemId { get; } public int PrefabId { get; }
            public Vector3 Position { get; } public Quaternion Rotation { get; } public Vector3 Velocity { get; } public Vector3 Torque { get; }
            public string NativeModuleSaveData { get; } public PlayerInventoryModuleState ModuleState { get; }
            internal NativeDropEffect(int index, global::Sons.Inventory.ItemInstance item, int prefabId, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 torque)
            {
                Index = index; Item = item; ItemId = item._itemID; PrefabId = prefabId; Position = position; Rotation = rotation; Velocity = velocity; Torque = torque;
                NativeModuleSaveData = PlayerInventoryBaseline.CaptureModules(item); ModuleState = PlayerInventoryBaseline.CaptureModuleState(item);
                Identity = new RepresentativeIdentity(item);
            }
            internal NativeDropEffect(int index, int itemId, int prefabId, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 torque,
                string modules, PlayerInventoryModuleState moduleState)
            {
                Index = index; ItemId = itemId; PrefabId = prefabId; Position = position; Rotation = rotation; Velocity = velocity; Torque = torque;
                NativeModuleSaveData = modules; ModuleState = moduleState;
            }
            /// <summary>
            /// True only for a live-constructed effect whose item keeps its pinned pointers and
            /// still holds the captured module data.
            /// </summary>
            internal bool Current()
            {
                return Identity?.Matches(Item) == true &&
                    PlayerInventoryBaseline.MatchesInstance(new PlayerInventoryBaseline.Entry { ItemId = ItemId, Modules = NativeModuleSaveData, ModuleState = ModuleState }, Item);
            }
        }
        /// <summary>
        /// Pins a native item instance by pointer: the instance, its definition, id, module list
        /// and each module object, with at most 32 distinct modules. Module contents are not
        /// compared here; PlayerInventoryBaseline.MatchesInstance covers those.
        /// </summary>
        internal sealed class RepresentativeIdentity
        {
            private readonly global::Sons.Inventory.ItemInstance _item;
            private readonly global::Sons.Items.Core.ItemData _definition;
            private readonly nint _moduleList;
            private readonly global::Sons.Inventory.ItemInstanceModule[] _modules; private readonly int _id;
            internal RepresentativeIdentity(global::Sons.Inventory.ItemInstance item)
            {
                Require(item != null && !item.WasCollected && Alive(item.Data) && item._modules != null && !item._modules.WasCollected &&
                    item._modules.Count >= 0 && item._modules.Count <= 32, "Held-only native representative identity is unavailable.");
                _item = item; _definition = item.Data; _id = item._itemID; _moduleList = item._modules.Pointer;
                _modules = new global::Sons.Inventory.ItemInstanceModule[item._modules.Count]; var seen = new HashSet<nint>();
                for (int index = 0; index < _modules.Length; index++) { var module = item._modules[index];
                    Require(module != null && !module.WasCollected && seen.Add(module.Pointer), "Held-only native module identity is unavailable or duplicated.");
                    _modules[index] = module; }
                // Verified immediately, so a change between the reads above throws rather than
                // pinning an inconsistent set.
                Require(Matches(item), "Held-only representative changed during identity capture.");
            }
            /// <summary>
            /// False when the given instance is a different object or has a different id or
            /// definition, or its definition is no longer the database entry for the id. It is also
            /// false when its module list or any module object was replaced, collected or
            /// reordered.
            /// </summary>
            internal bool Matches(global::Sons.Inventory.ItemInstance item)
            {
                if (item == null || item.WasCollected || _item.WasCollected || item.Pointer != _item.Pointer || item._itemID != _id || !Alive(_definition) || _definition.Id != _id ||
                    item.Data?.Pointer != _definition.Pointer || global::Sons.Items.Core.ItemDatabaseManager.ItemById(_id)?.Pointer != _definition.Pointer) return false;
                var modules = item._modules;
                if (modules == null || modules.WasCollected || modules.Pointer != _moduleList || modules.Count != _modules.Length) return false;
                for (int index = 0; index < _modules.Length; index++)
                    if (_modules[index].WasCollected || modules[index] == null || modules[index].WasCollected || modules[index].Pointer != _modules[index].Pointer) return false;
                return true;
            }
        }
        /// <summary>Native stat/sound/equipment outcome. None of these prove custody by observation or ordering.</summary>
        public sealed class NativeReceipt
        {
            private readonly NativeDropEffect[] _drops;
            public NativeCommand Command { get; } public Snapshot After { get; } public float StrengthGain { get; } public int BoltRendererCount { get; }
            /// <summary>
            /// Recomputed from Export on every access, so it hashes the receipt's current encoded
            /// JSON.
            /// </summary>
            public string Fingerprint { get { return Convert.ToHexString(SHA256.HashData(Export())); } }
            public NativeDropEffect[] GetDrops() { return (NativeDropEffect[])_drops.Clone(); }
            internal NativeReceipt(NativeCommand command, Snapshot after, float strengthGain, int rendererCount, NativeDropEffect[] drops)
            { Command = command; After = after; StrengthGain = strengthGain; BoltRendererCount = rendererCount; _drops = drops; }
            /// <summary>
            /// Drops are encoded as float arrays: three each for position, velocity and torque, and
            /// four for rotation in x, y, z, w order. The index and live item are not encoded, and
            /// TryRead restores the index from array position.
            /// </summary>
            public byte[] Export() { var drops = new NativeDropDocument[_drops.Length]; for (int i = 0; i < drops.Length; i++) { var d = _drops[i]; drops[i] = new NativeDropDocument { ItemId = d.ItemId, PrefabId = d.PrefabId, Position = Pack(d.Position), Rotation = new[] { d.Rotation.x, d.Rotation.y, d.Rotation.z, d.Rotation.w }, Velocity = Pack(d.Velocity), Torque = Pack(d.Torque), Modules = d.NativeModuleSaveData, ModuleState = d.ModuleState }; }
                return EncodeNative(new NativeReceiptDocument { Transaction = Command.Transaction, CommandFingerprint = Command.Fingerprint, After = After.Export(), Strength = StrengthGain, RendererCount = BoltRendererCount, Drops = drops }); }
            /// <summary>
            /// Decodes a receipt and checks it against the dispatched command.
            /// </summary>
            public static bool TryRead(NativeCommand command, byte[] bytes, out NativeReceipt receipt, out string detail)
            {
                receipt = null;
                try { Require(command != null, "Original dispatched command is required.");
                  // Requires version 1, the same transaction and command fingerprint, and a drop
                  // count equal to DropCount. Strength must be finite, non-negative and zero
                  // except for lifts. The renderer count must lie in 0..after-count.
                  NativeReceiptDocument d = DecodeNative<NativeReceiptDocument>(bytes); Require(d.Version == 1 && d.Transaction == command.Transaction && d.CommandFingerprint == command.Fingerprint && d.Drops != null && d.Drops.Length == command.DropCount && float.IsFinite(d.Strength) && d.Strength >= 0f && (command.Kind == MutationKind.Lift || d.Strength == 0f) && d.RendererCount >= 0 && d.RendererCount <= command.After.State.Count, "Receipt does not match the dispatched native command.");
                  // The after-snapshot must carry the command's after-fingerprint.
                  Require(Snapshot.TryReadObservation(command.Before.Plan, d.After, out Snapshot after, out detail) && after.Fingerprint == command.After.Fingerprint, "Native receipt after-state differs.");
                  NativeDropEffect[] drops = new NativeDropEffect[d.Drops.Length];
                  for (int i = 0; i < drops.Length; i++) { NativeDropDocument item = d.Drops[i];
                      // Each drop must be of the item held before the command, with a non-negative
                      // prefab and non-null module data and state.
                      Require(item != null && item.ItemId == command.Before.State.ItemId && item.PrefabId >= 0 && item.Modules != null && item.Modules.Length <= 1048576 && item.ModuleState != null, "Outgoing drop identity/module observation is incomplete.");
                      // Throwaway snapshot built only so its constructor's Validate checks the
                      // drop's module data and state against the before catalog and state; an
                      // invalid drop throws here.
                      _ = new Snapshot(new Document { Plan = command.Before.Plan, Catalog = command.Before.GetCatalog(), State = command.Before.State, DropProfile = command.Before.DropProfile, Modules = item.Modules, ModuleState = item.ModuleState });
                      Vector3 p = ReadVector(item.Position), v = ReadVector(item.Velocity), torque = ReadVector(item.Torque);
                      // Torque components are limited to magnitude 512, and rotation must be four
                      // finite values. Position and velocity need only be three finite values.
                      Require(Math.Abs(torque.x) <= 512f && Math.Abs(torque.y) <= 512f && Math.Abs(torque.z) <= 512f && item.Rotation != null && item.Rotation.Length == 4, "Invalid native torque/rotation.");
                      foreach (float f in item.Rotation) Require(float.IsFinite(f), "Non-finite native rotation."); var r = new Quaternion(item.Rotation[0], item.Rotation[1], item.Rotation[2], item.Rotation[3]);
                      drops[i] = new NativeDropEffect(i, item.ItemId, item.PrefabId, p, r, v, torque, item.Modules, item.ModuleState); }
                  receipt = new NativeReceipt(command, after, d.Strength, d.RendererCount, drops); detail = "Exact native receipt decoded; authenticate source and settle concrete destination/stat owners separately."; return true; }
                catch (Exception exception) { detail = "Held-only receipt rejected: " + exception.Message; return false; } }
        }
        /// <summary>
        /// Wire forms for commands, receipts and drops. JsonRequired rejects missing members, and
        /// JsonReadOptions rejects unknown ones.
        /// </summary>
        internal sealed class NativeCommandDocument
        {
            [JsonRequired] public int Version { get; set; } = 1;
            [JsonRequired] public ulong Transaction { get; set; }
            [JsonRequired] public MutationKind Kind { get; set; }
            [JsonRequired] public bool Drop { get; set; }
            [JsonRequired] public byte[] Before { get; set; }
            [JsonRequired] public byte[] After { get; set; }
        }
        internal sealed class NativeReceiptDocument
        {
            [JsonRequired] public int Version { get; set; } = 1;
            [JsonRequired] public ulong Transaction { get; set; }
            [JsonRequired] public string CommandFingerprint { get; set; }
            [JsonRequired] public byte[] After { get; set; }
            [JsonRequired] public float Strength { get; set; }
            [JsonRequired] public int RendererCount { get; set; }
            [JsonRequired] public NativeDropDocument[] Drops { get; set; }
        }
        internal sealed class NativeDropDocument
        {
            [JsonRequired] public int ItemId { get; set; }
            [JsonRequired] public int PrefabId { get; set; }
            [JsonRequired] public float[] Position { get; set; }
            [JsonRequired] public float[] Rotation { get; set; }
            [JsonRequired] public float[] Velocity { get; set; }
            [JsonRequired] public float[] Torque { get; set; }
            [JsonRequired] public string Modules { get; set; }
            [JsonRequired] public PlayerInventoryModuleState ModuleState { get; set; }
        }
        private static float[] Pack(Vector3 value) { return new[] { value.x, value.y, value.z }; }
        /// <summary>
        /// Accepts exactly three finite floats and throws otherwise.
        /// </summary>
        private static Vector3 ReadVector(float[] value)
        {
            Require(value != null && value.Length == 3, "Missing native vector."); foreach (float n in value) Require(float.IsFinite(n), "Non-finite native vector.");
            return new Vector3(value[0], value[1], value[2]);
        }
        private static byte[] EncodeNative<T>(T document)
        { byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document); Require(bytes.Length <= MaximumNativeActionBytes, "Held-only native payload exceeds its bound; no partial payload emitted."); return bytes; }
        /// <summary>
        /// Same preflight as snapshot observations: a size bound, a depth-16 parse with
        /// duplicate-name rejection, then strict deserialization. A JSON null document throws.
        /// </summary>
        private static T DecodeNative<T>(byte[] bytes) where T : class
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumNativeActionBytes, "Invalid held-only native payload size.");
            using (JsonDocument preflight = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 })) Snapshot.ValidateJson(preflight.RootElement);
            T value = JsonSerializer.Deserialize<T>(bytes, JsonReadOptions); Require(value != null, "Missing native payload document."); return value;
        }
        /// <summary>
        /// MaxDepth 16 and Disallow make the deserializer reject deep nesting and any property the
        /// target type does not declare.
        /// </summary>
        private static readonly JsonSerializerOptions JsonReadOptions = new JsonSerializerOptions { MaxDepth = 16, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    }
}
