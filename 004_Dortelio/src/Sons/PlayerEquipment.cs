/*
 * Captures equipment changes from the local player's native inventory, clothing, armour and race
 * events on a migrating client and queues them. It sends them one at a time as sequenced frames to
 * a server-side instance of the same class, which authorizes each change, writes it into the
 * replicated player state, reads it back and replies with a receipt. The client path runs
 * TryCaptureSource, TryBindSource, then Tick or Pump, which sends and resends the queue head until
 * Receive sees the matching receipt. The server path runs TryCreateServer, then Receive, which
 * checks sequence order and calls Publish, PublishCore, Preflight and ReadBack. Every member works
 * only on the thread that created the instance. IsFaulted is sticky once set, and it also tears
 * down the native subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Il2CppInterop.Runtime;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Player;
using Sons.Physics;
using Sons.Wearable;
using Sons.Wearable.Armour;
using Sons.Wearable.Clothing;
using Sons.Wearable.Race;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Dortelio.Sons
{
    public sealed partial class PlayerEquipment : IDisposable
    {
        /// <summary>
        /// Size of the client ring buffer. A change arriving while 64 changes are still
        /// unacknowledged sets IsFaulted (see Enqueue); nothing is dropped or overwritten.
        /// </summary>
        public const int QueueCapacity = 64;
        private sealed partial class SourceSubscriptions
        {
            /// <summary>
            /// The retained native sources are the exact objects that were current at capture.
            /// IsCurrent compares them by native pointer, so a respawned or rebuilt player makes
            /// every later callback end the capture.
            /// </summary>
            private readonly PlayerEquipment _owner;
            private readonly GameObject _root;
            private readonly PlayerInventory _inventory;
            private readonly InventoryProps _props;
            private readonly PlayerStats _stats;
            private readonly PlayerClothingSystem _clothing;
            private readonly PlayerArmourSystem _armour;
            private readonly PlayerRaceSystem _race;
            /// <summary>
            /// Each handler is built once and kept in a field so that Remove subtracts the same
            /// delegate instance that Add combined into the native event.
            /// </summary>
            private readonly Il2CppSystem.Action<GameObject, InventoryProps.PropDefinition, ItemInstance> _held;
            private readonly Il2CppSystem.Action<int, bool> _removed;
            private readonly Il2CppSystem.Action<int, EquipmentSlot, EquipmentSlot> _transferred;
            private readonly Il2CppSystem.Action<bool> _lit;
            private readonly Il2CppSystem.Action<int, ItemInstance> _clothingOn;
            private readonly Il2CppSystem.Action<int, ItemInstance> _clothingOff;
            private readonly Il2CppSystem.Action<ArmourPiece, WearableSlots> _armourOn;
            private readonly Il2CppSystem.Action<ArmourPiece, WearableSlots> _armourOff;
            private readonly Il2CppSystem.Action<ArmourPiece, WearableSlots> _armourBroken;
            private readonly Il2CppSystem.Action<PlayerRace.Race> _raceChanged;
            /// <summary>
            /// Bit g is set just before Add(g) runs and is cleared only after Remove(g) succeeds.
            /// If Add(3) throws, the mask is 15 (bits 0 to 3), and TryDetach then tries Remove for
            /// 3, 2, 1 and 0. Zero means nothing is left to remove.
            /// </summary>
            private int _attempted;
            /// <summary>
            /// True only after all ten adds and a final IsCurrent check have succeeded. TryDetach
            /// clears it first, so handlers still attached on a native event become inert at once.
            /// </summary>
            private bool _active;

            private SourceSubscriptions(
                PlayerEquipment owner, GameObject root, PlayerInventory inventory, InventoryProps props,
                PlayerStats stats, PlayerClothingSystem clothing, PlayerArmourSystem armour, PlayerRaceSystem race)
            {
                _owner = owner;
                _root = root;
                _inventory = inventory;
                _props = props;
                _stats = stats;
                _clothing = clothing;
                _armour = armour;
                _race = race;
                // Each managed System.Action is converted to the matching Il2Cpp delegate type
                // when it is assigned to its field, so the native events can hold it.
                _held = new System.Action<GameObject, InventoryProps.PropDefinition, ItemInstance>(Held);
                // The native ignore flag travels in Flag. PublishCore answers Ignored for a
                // HeldRemoved change with Flag set and writes nothing.
                _removed = new System.Action<int, bool>((id, ignore) =>
                {
                    PlayerEquipmentChange change = new PlayerEquipmentChange(
                        PlayerEquipmentKind.HeldRemoved, id, 0, 0, ignore);
                    Dispatch(in change);
                });
                // The from and to slots are cast to int and carried in FromSlot and ToSlot. The
                // server copies all three values into the state's slot-transfer object.
                _transferred = new System.Action<int, EquipmentSlot, EquipmentSlot>((id, from, to) =>
                {
                    PlayerEquipmentChange change = new PlayerEquipmentChange(
                        PlayerEquipmentKind.SlotTransferred, id, (int)from, (int)to, false);
                    Dispatch(in change);
                });
                // A lit change has no item id. Value stays 0 and Flag carries the lit state.
                _lit = new System.Action<bool>(lit =>
                {
                    PlayerEquipmentChange change = new PlayerEquipmentChange(
                        PlayerEquipmentKind.RightHandLit, 0, 0, 0, lit);
                    Dispatch(in change);
                });
                _clothingOn = new System.Action<int, ItemInstance>((id, item) => Clothing(PlayerEquipmentKind.ClothingEquipped, id, item));
                _clothingOff = new System.Action<int, ItemInstance>((id, item) => Clothing(PlayerEquipmentKind.ClothingUnequipped, id, item));
                _armourOn = new System.Action<ArmourPiece, WearableSlots>((piece, slot) => Armour(PlayerEquipmentKind.ArmourEquipped, piece, slot));
                _armourOff = new System.Action<ArmourPiece, WearableSlots>((piece, slot) => Armour(PlayerEquipmentKind.ArmourUnequipped, piece, slot));
                _armourBroken = new System.Action<ArmourPiece, WearableSlots>((piece, slot) => Armour(PlayerEquipmentKind.ArmourBroken, piece, slot));
                // The race enum value travels in Value, and PublishCore writes it unchanged to
                // PlayerRace.
                _raceChanged = new System.Action<PlayerRace.Race>(raceValue =>
                {
                    PlayerEquipmentChange change = new PlayerEquipmentChange(
                        PlayerEquipmentKind.RaceChanged, (int)raceValue, 0, 0, false);
                    Dispatch(in change);
                });
            }

            /// <summary>
            /// Only builds the candidate; it does not subscribe. Returns null when the inventory or
            /// stats are not live, or when any captured object (props, clothing, armour or race
            /// system, root) is not the one currently exposed.
            /// </summary>
            internal static SourceSubscriptions Capture(PlayerEquipment owner)
            {
                PlayerInventory inventory = LocalPlayer.Inventory; PlayerStats stats = LocalPlayer.Stats;
                if (!Live(inventory) || !Live(stats)) return null;
                SourceSubscriptions candidate = new SourceSubscriptions(
                    owner, LocalPlayer.GameObject, inventory, inventory.InventoryProps, stats,
                    LocalPlayer.ClothingSystem, stats.ArmourSystem, LocalPlayer.RaceSystem);
                return candidate.IsCurrent() ? candidate : null;
            }

            /// <summary>
            /// Builds a fresh instance over the same retained sources, with new delegate instances,
            /// _attempted at 0 and _active false. TryRebindSourceSubscriptions uses it only after
            /// the old instance reported a full detach.
            /// </summary>
            internal SourceSubscriptions Replacement()
            {
                return new SourceSubscriptions(
                    _owner, _root, _inventory, _props,
                    _stats, _clothing, _armour, _race);
            }

            /// <summary>
            /// True for an instance that never subscribed and for one whose every attempted add has
            /// been removed.
            /// </summary>
            internal bool IsDetached
            {
                get { return _attempted == 0; }
            }

            /// <summary>
            /// Each retained object must still be live and must share its native pointer with what
            /// LocalPlayer, or the retained inventory or stats, currently returns. Same fails on
            /// any destroyed or collected object.
            /// </summary>
            internal bool IsCurrent()
            {
                return Same(_root, LocalPlayer.GameObject) && Same(_inventory, LocalPlayer.Inventory)
                    && Same(_stats, LocalPlayer.Stats) && Same(_props, _inventory.InventoryProps)
                    && Same(_clothing, LocalPlayer.ClothingSystem) && Same(_armour, _stats.ArmourSystem)
                    && Same(_race, LocalPlayer.RaceSystem);
            }

            /// <summary>
            /// Allowed once per instance and only on the owner thread. IsCurrent is checked before
            /// every add and once after the last, so no subscription spans a source swap. Any
            /// exception, including a RequireLive throw, rolls back the adds made so far through
            /// TryDetach.
            /// </summary>
            internal bool TrySubscribe()
            {
                if (_attempted != 0 || !_owner.OnThread) return false;
                try
                {
                    for (int generation = 0; generation < 10; generation++)
                    {
                        if (!IsCurrent()) throw new InvalidOperationException("Equipment source changed.");
                        _attempted |= 1 << generation; Add(generation);
                    }
                    if (!IsCurrent()) throw new InvalidOperationException("Equipment source changed.");
                    _active = true; return true;
                }
                catch (Exception) { TryDetach(); return false; }
            }

            /// <summary>
            /// Removes in reverse order of adding. Each step swallows its own exception, so one
            /// destroyed source does not block removal from the others. Bits for failed removals
            /// stay set so a later call can retry them. Returns true only when the mask reaches
            /// zero.
            /// </summary>
            internal bool TryDetach()
            {
                if (!_owner.OnThread) return false;
                _active = false;
                for (int generation = 9; generation >= 0; generation--)
                {
                    int bit = 1 << generation;
                    if ((_attempted & bit) == 0) continue;
                    try { Remove(generation); _attempted &= ~bit; }
                    catch (Exception) { }
                }
                return IsDetached;
            }

            /// <summary>
            /// Step g adds one retained handler to its native event, in the order the handlers are
            /// declared; Remove(g) takes the same instance back out.
            /// </summary>
            private void Add(int generation)
            {
                switch (generation)
                {
                    case 0: RequireLive(_props); _props.OnHeldItemInitialized = Combine(_props.OnHeldItemInitialized, _held); break;
                    case 1: RequireLive(_props); _props.OnHeldItemRemoved = Combine(_props.OnHeldItemRemoved, _removed); break;
                    case 2: RequireLive(_inventory); _inventory.OnItemTransferredToSlot = Combine(_inventory.OnItemTransferredToSlot, _transferred); break;
                    case 3: RequireLive(_inventory); _inventory.OnRightHandItemLit = Combine(_inventory.OnRightHandItemLit, _lit); break;
                    case 4: RequireLive(_clothing); _clothing.OnClothingEquipped = Combine(_clothing.OnClothingEquipped, _clothingOn); break;
                    case 5: RequireLive(_clothing); _clothing.OnClothingUnequipped = Combine(_clothing.OnClothingUnequipped, _clothingOff); break;
                    case 6: RequireLive(_armour); _armour.OnArmourEquipped = Combine(_armour.OnArmourEquipped, _armourOn); break;
                    case 7: RequireLive(_armour); _armour.OnArmourUnequipped = Combine(_armour.OnArmourUnequipped, _armourOff); break;
                    case 8: RequireLive(_armour); _armour.OnArmourBroken = Combine(_armour.OnArmourBroken, _armourBroken); break;
                    case 9: RequireLive(_race); _race.OnRaceChanged = Combine(_race.OnRaceChanged, _raceChanged); break;
                    // Unreachable from TrySubscribe, whose loop only passes 0 through 9.
                    default: throw new ArgumentOutOfRangeException(nameof(generation));
                }
            }

            /// <summary>
            /// Mirrors Add for each generation. When a source has been destroyed since, RequireLive
            /// throws. The bit then stays set, IsDetached stays false, and Dispose reports the
            /// teardown as unconfirmed.
            /// </summary>
            private void Remove(int generation)
            {
                switch (generation)
                {
                    case 0: RequireLive(_props); _props.OnHeldItemInitialized = Subtract(_props.OnHeldItemInitialized, _held); break;
                    case 1: RequireLive(_props); _props.OnHeldItemRemoved = Subtract(_props.OnHeldItemRemoved, _removed); break;
                    case 2: RequireLive(_inventory); _inventory.OnItemTransferredToSlot = Subtract(_inventory.OnItemTransferredToSlot, _transferred); break;
                    case 3: RequireLive(_inventory); _inventory.OnRightHandItemLit = Subtract(_inventory.OnRightHandItemLit, _lit); break;
                    case 4: RequireLive(_clothing); _clothing.OnClothingEquipped = Subtract(_clothing.OnClothingEquipped, _clothingOn); break;
                    case 5: RequireLive(_clothing); _clothing.OnClothingUnequipped = Subtract(_clothing.OnClothingUnequipped, _clothingOff); break;
                    case 6: RequireLive(_armour); _armour.OnArmourEquipped = Subtract(_armour.OnArmourEquipped, _armourOn); break;
                    case 7: RequireLive(_armour); _armour.OnArmourUnequipped = Subtract(_armour.OnArmourUnequipped, _armourOff); break;
                    case 8: RequireLive(_armour); _armour.OnArmourBroken = Subtract(_armour.OnArmourBroken, _armourBroken); break;
                    case 9: RequireLive(_race); _race.OnRaceChanged = Subtract(_race.OnRaceChanged, _raceChanged); break;
                    default: throw new ArgumentOutOfRangeException(nameof(generation));
                }
            }

            /// <summary>
            /// OnCallbackThread is evaluated first, so an off-thread call records the flag that
            /// Pump turns into IsFaulted. The instance must be live, the item and definition must
            /// not be collected, and their ids must agree. Any mismatch sets IsFaulted instead of
            /// forwarding a partial change; only the item id is forwarded.
            /// </summary>
            private void Held(GameObject instance, InventoryProps.PropDefinition definition, ItemInstance item)
            {
                if (!_owner.OnCallbackThread || !_active || _owner.IsFaulted || _owner._disposed) return;
                try
                {
                    if (!Live(instance) || item == null || item.WasCollected || definition == null
                        || definition.WasCollected || item._itemID != definition._itemId)
                    {
                        _owner.Fail("Held-item callback references are unavailable or inconsistent.");
                        return;
                    }
                    PlayerEquipmentChange change = new PlayerEquipmentChange(
                        PlayerEquipmentKind.HeldInitialized, item._itemID, 0, 0, false);
                    Dispatch(in change);
                }
                catch (Exception) { _owner.Fail("Held-item callback capture failed."); }
            }

            /// <summary>
            /// A null item is accepted, and then only the id is forwarded. A non-null item must not
            /// be collected and must carry the same id as the event argument.
            /// </summary>
            private void Clothing(PlayerEquipmentKind kind, int id, ItemInstance item)
            {
                if (!_owner.OnCallbackThread || !_active || _owner.IsFaulted || _owner._disposed) return;
                try
                {
                    if (item != null && (item.WasCollected || item._itemID != id))
                    {
                        _owner.Fail("Clothing callback item identity is inconsistent."); return;
                    }
                    PlayerEquipmentChange change = new PlayerEquipmentChange(kind, id, 0, 0, false);
                    Dispatch(in change);
                }
                catch (Exception) { _owner.Fail("Clothing callback capture failed."); }
            }

            /// <summary>
            /// The id comes from the piece itself and the wearable slot goes into ToSlot, which the
            /// server uses as the armour array index. FromSlot is 0.
            /// </summary>
            private void Armour(PlayerEquipmentKind kind, ArmourPiece piece, WearableSlots slot)
            {
                if (!_owner.OnCallbackThread || !_active || _owner.IsFaulted || _owner._disposed) return;
                try
                {
                    if (!Live(piece))
                    {
                        _owner.Fail("Armour callback piece is unavailable."); return;
                    }
                    PlayerEquipmentChange change = new PlayerEquipmentChange(
                        kind, piece._itemId, 0, (int)slot, false);
                    Dispatch(in change);
                }
                catch (Exception) { _owner.Fail("Armour callback capture failed."); }
            }

            /// <summary>
            /// Every one of the ten events ends here; the lambdas with no own checks rely on these
            /// guards. An ended source lifetime sets IsFaulted. A bound bridge whose target is no
            /// longer current disposes the owner. Before binding (_bridge null), changes still
            /// queue, so they are sent once TryBindSource succeeds.
            /// </summary>
            private void Dispatch(in PlayerEquipmentChange change)
            {
                if (!_owner.OnCallbackThread || !_active || _owner._disposed || _owner.IsFaulted) return;
                try
                {
                    if (!IsCurrent()) { _owner.Fail("Equipment callback source lifetime ended."); return; }
                    BoltEntity target;
                    if (_owner._bridge != null && !_owner.Current(out target)) { _owner.Dispose(); return; }
                    _owner.Enqueue(in change);
                }
                catch (Exception) { _owner.Fail("Equipment callback capture failed."); }
            }

            /// <summary>
            /// A null native event simply takes the handler. Otherwise the Il2Cpp Delegate.Combine
            /// result is cast back to the concrete delegate type.
            /// </summary>
            private static T Combine<T>(T current, T handler) where T : Il2CppSystem.Delegate
            {
                return current == null
                    ? handler
                    : Il2CppSystem.Delegate.Combine(current, handler).Cast<T>();
            }

            /// <summary>
            /// An empty event stays null. When Remove leaves no handlers its null result is passed
            /// through, so the native field is cleared rather than cast.
            /// </summary>
            private static T Subtract<T>(T current, T handler) where T : Il2CppSystem.Delegate
            {
                if (current == null) return null;
                Il2CppSystem.Delegate removed = Il2CppSystem.Delegate.Remove(current, handler);
                return removed == null ? null : removed.Cast<T>();
            }

            /// <summary>
            /// Turns a destroyed source into an exception that TrySubscribe catches for a rollback
            /// and that TryDetach catches to keep the bit set.
            /// </summary>
            private static void RequireLive(Object source)
            {
                if (!Live(source)) throw new InvalidOperationException("Equipment subscription source was destroyed.");
            }
        }
        /// <summary>
        /// Every tracked instance that Tick pumps. Disposed instances are removed by Tick's sweep,
        /// or directly by Dispose when no pump pass is running.
        /// </summary>
        private static readonly List<PlayerEquipment> Active = new List<PlayerEquipment>();
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so this is one twentieth of a second. It is the
        /// minimum gap between new client frames and between accepted server frames.
        /// </summary>
        private static readonly long SendInterval = Stopwatch.Frequency / 20L;
        /// <summary>
        /// One fifth of a second between resends of the same unacknowledged frame.
        /// </summary>
        private static readonly long RetryInterval = Stopwatch.Frequency / 5L;
        /// <summary>
        /// Eight seconds from the first send of a frame; after that Pump sets IsFaulted instead of
        /// resending.
        /// </summary>
        private static readonly long ReceiptTimeout = Stopwatch.Frequency * 8L;
        /// <summary>
        /// Lets each bridge bind one instance, on either role. Keys are held weakly, so this entry
        /// does not keep a dropped bridge alive. Register's Add would throw on a bridge already
        /// present.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerBridge, PlayerEquipment> UsedBridges
            = new ConditionalWeakTable<PlayerBridge, PlayerEquipment>();
        /// <summary>
        /// Compared with the bridge's plan in TryBindSource and copied into every frame as
        /// migration id and generation.
        /// </summary>
        private readonly BoltMigrationPlan _plan;
        /// <summary>
        /// Captured at construction; OnThread and OnCallbackThread compare against it.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Ring buffer: _head is the oldest change and _count is how many follow from it. The head
        /// stays in place until its receipt arrives.
        /// </summary>
        private readonly PlayerEquipmentChange[] _queue = new PlayerEquipmentChange[QueueCapacity];
        private PlayerBridge _bridge;
        private PlayerEquipmentAuthorize _authorize;
        private SourceSubscriptions _source;
        /// <summary>
        /// Server only. Receives the held-item and clothing calls, and Current checks that it is
        /// still bound to the target entity.
        /// </summary>
        private BoltPlayerSetup _setup;
        private bool _server;
        private bool _disposed;
        /// <summary>
        /// Reentrancy guard for Pump, Receive and the held-module methods. Each of them returns
        /// without acting while another one runs.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True between Register and Dispose; it guards the event unsubscription in Dispose.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// True while _pending holds a frame built from the queue head that has not yet been
        /// acknowledged.
        /// </summary>
        private bool _inFlight;
        private bool _hasSent;
        private bool _hasReceived;
        private bool _tracked;
        private int _head;
        private int _count;
        /// <summary>
        /// Set to 1 with Interlocked from any thread and read with Volatile in Pump, which sets
        /// IsFaulted on the owner thread.
        /// </summary>
        private int _wrongThreadCallback;
        /// <summary>
        /// On a client this is the last number assigned; on a server it is the last number
        /// accepted. The client pre-increments from 0, so the first frame is 1, which is exactly
        /// the server's _sequence + 1.
        /// </summary>
        private uint _sequence;
        private long _lastSend;
        private long _firstAttempt;
        private long _lastReceive;
        /// <summary>
        /// On a client, the frame resent until acknowledged. _lastReceipt is the server's last
        /// reply, resent unchanged when the same request arrives again.
        /// </summary>
        private PlayerEquipmentFrame _pending;
        private PlayerEquipmentFrame _lastReceipt;
        /// <summary>
        /// Upper bounds on replicated array lengths and native list counts; larger shapes are
        /// refused rather than truncated.
        /// </summary>
        private const int MaxStateItems = 32;
        private const int MaxItemModules = 32;
        private const int MaxWeaponMods = 16;
        /// <summary>
        /// Server only. Set by TryPrepareHeldModuleRefresh and consumed by
        /// TryPublishPreparedHeldModules or DiscardPreparedHeldModules.
        /// </summary>
        private PreparedHeldModules _preparedHeldModules;
        private PlayerInventoryAuthority _inventoryAuthority;
        /// <summary>
        /// Sticky: only Fail and a failed teardown in Dispose set it, and nothing clears it.
        /// </summary>
        public bool IsFaulted { get; private set; }
        public bool IsDisposed { get { return _disposed; } }
        public bool IsBound { get { return _registered && !_disposed; } }
        /// <summary>
        /// Reports whether the native events still hold this instance's handlers, including after a
        /// Fail whose detach did not complete.
        /// </summary>
        public bool SubscriptionsDetached { get { return _source == null || _source.IsDetached; } }
        public int PendingCount { get { return _count; } }
        /// <summary>
        /// Fail overwrites this only when not yet faulted, so the first failure's text is kept.
        /// </summary>
        public string Detail { get; private set; } = "Captured callbacks await a completed migration.";

        private PlayerEquipment(BoltMigrationPlan plan)
        {
            _plan = plan;
        }

        /// <summary>
        /// Client only. The plan must be valid for the player network prefab, Bolt must run as a
        /// pure client, and the local entity must be live, attached, locally owned and carry the
        /// plan's old network id. On a subscription failure the faulted, untracked instance is
        /// still returned in equipment with a false result, so the caller can read Detail and
        /// dispose it.
        /// </summary>
        public static bool TryCaptureSource(
            BoltMigrationPlan plan, out PlayerEquipment equipment, out string detail)
        {
            equipment = null;
            detail = "A quiesced, locally owned original player and valid migration plan are required.";
            if (!PlayerRoles.IsAvailable) return false;
            try
            {
                BoltEntity original = LocalPlayer.Entity;
                if (!plan.IsValid || plan.PrefabId != BoltPrefabs.PlayerNetwork.Value || !BoltNetwork.isRunning
                    || !BoltNetwork.isClient || BoltNetwork.isServer || !Live(original) || !original.isAttached
                    || !original.isOwner || original.networkId.PackedValue != plan.OldNetworkId)
                {
                    return false;
                }
                equipment = new PlayerEquipment(plan);
                equipment._source = SourceSubscriptions.Capture(equipment);
                if (equipment._source == null || !equipment._source.TrySubscribe()) equipment.Fail(
                    "The original player's callback sources could not be retained.");
                if (!equipment.IsFaulted) equipment.Track();
                detail = equipment.Detail;
                return !equipment.IsFaulted;
            }
            catch (Exception exception)
            {
                // Only a constructed instance can be marked; a failure before construction leaves
                // equipment null.
                detail = "Equipment capture failed (" + exception.GetType().Name + ").";
                equipment?.Fail(detail);
                return false;
            }
        }

        /// <summary>
        /// Binds once per instance. The bridge must be client side, hold this exact plan instance,
        /// target the current local player entity, and never have been used. The retained sources
        /// must still be current. Register then records the bridge so no other instance can take
        /// it.
        /// </summary>
        public bool TryBindSource(PlayerBridge bridge, out string detail)
        {
            detail = "The repaired bridge does not match the retained equipment lifetime.";
            if (!OnThread || _disposed || IsFaulted || _busy || _bridge != null || _source == null) return false;
            try
            {
                BoltEntity target;
                PlayerEquipment used;
                if (bridge == null || bridge.IsServer || bridge.Plan != _plan || !bridge.TryReadCurrentTarget(out target)
                    || !Same(target, LocalPlayer.Entity) || !_source.IsCurrent()
                    || UsedBridges.TryGetValue(bridge, out used)) return false;
                Register(bridge);
                Detail = detail = "Retained equipment callbacks bound; awaiting authorized server receipts.";
                return true;
            }
            catch (Exception exception)
            {
                Fail("Equipment bridge binding failed (" + exception.GetType().Name + ").");
                detail = Detail;
                return false;
            }
        }

        /// <summary>
        /// A server instance has no source subscriptions. Its target must carry a live
        /// BoltPlayerSetup whose entity is that same target, and the authorize delegate decides
        /// every later change. An exception after construction disposes the partial instance on
        /// this same thread.
        /// </summary>
        public static bool TryCreateServer(
            PlayerBridge bridge, PlayerEquipmentAuthorize authorize,
            out PlayerEquipment equipment, out string detail)
        {
            equipment = null;
            detail = "A completed server bridge, exact setup and inventory authorization are required.";
            if (bridge == null || !bridge.IsServer || authorize == null) return false;
            try
            {
                BoltEntity target;
                BoltPlayerSetup setup;
                PlayerEquipment used;
                if (!bridge.TryReadCurrentTarget(out target)
                    || UsedBridges.TryGetValue(bridge, out used)
                    || (setup = target.GetComponent<BoltPlayerSetup>()) == null || !Live(setup) || !Same(setup.entity, target)) return false;
                equipment = new PlayerEquipment(bridge.Plan) { _server = true, _authorize = authorize, _setup = setup };
                equipment.Register(bridge);
                equipment.Detail = detail = "Server equipment publisher bound; no client claim is preauthorized.";
                return true;
            }
            catch (Exception exception)
            {
                detail = "Equipment publisher binding failed (" + exception.GetType().Name + ").";
                equipment?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// UsedBridges.Add runs first, so a duplicate throws before any event is subscribed. Track
        /// runs last, so only a fully registered instance is added to Active through this path.
        /// </summary>
        private void Register(PlayerBridge bridge)
        {
            UsedBridges.Add(bridge, this);
            _bridge = bridge;
            bridge.Retired += OnBridgeRetired;
            Datagrams.Received += Receive;
            _registered = true;
            Track();
        }

        /// <summary>
        /// Idempotent. The capture path and Register may both call it for the same client instance.
        /// </summary>
        private void Track()
        {
            if (_tracked) return;
            Active.Add(this);
            _tracked = true;
        }

        /// <summary>
        /// The count is read before the loop, so instances added during the pass wait for the next
        /// Tick. _pumpingAll blocks reentrant Tick calls and makes Dispose leave list removal to
        /// the finally sweep. The sweep walks backwards so RemoveAt does not shift unvisited
        /// entries.
        /// </summary>
        internal static void Tick()
        {
            if (Active.Count == 0 || _pumpingAll || !PlayerRoles.IsAvailable) return;
            _pumpingAll = true;
            try
            {
                int count = Active.Count;
                for (int index = 0; index < count; index++) Active[index].Pump();
            }
            finally
            {
                _pumpingAll = false;
                for (int index = Active.Count - 1; index >= 0; index--) if (Active[index]._disposed) Active.RemoveAt(index);
            }
        }
        private static bool _pumpingAll;

        /// <summary>
        /// Client only. The &amp;&amp; binds tighter than ||, so the first test fails only when a
        /// bridge is bound and its target is no longer current. The old subscription must detach
        /// completely before a Replacement subscribes, so the native events never hold both handler
        /// sets.
        /// </summary>
        public bool TryRebindSourceSubscriptions(out string detail)
        {
            detail = "Equipment subscriptions cannot be rebound.";
            if (!OnThread || _disposed || IsFaulted || _busy || _server || _source == null) return false;
            try
            {
                BoltEntity target;
                if (_bridge != null && !Current(out target) || !_source.IsCurrent() || !_source.TryDetach())
                { Fail("Equipment sources changed or subscription teardown is unconfirmed."); detail = Detail; return false; }
                _source = _source.Replacement();
                if (!_source.TrySubscribe()) { Fail("Equipment callback rebinding failed."); detail = Detail; return false; }
                detail = "Equipment callbacks rebound to the exact retained sources."; return true;
            }
            catch (Exception exception) { Fail("Equipment rebinding failed (" + exception.GetType().Name + ")."); detail = Detail; return false; }
        }

        /// <summary>
        /// Order matters. A recorded off-thread callback sets IsFaulted. An ended source lifetime
        /// sets IsFaulted. With no bridge there is nothing to send. A stale target disposes the
        /// instance. Inactive gameplay waits. Server instances and an empty queue do nothing. For
        /// example, a frame first sent at t = 0 with no reply is resent from t = 0.2 s every 0.2 s,
        /// and sets IsFaulted once 8 s have passed.
        /// </summary>
        public void Pump()
        {
            if (!OnThread || _disposed || _busy) return;
            _busy = true;
            try
            {
                if (Volatile.Read(ref _wrongThreadCallback) != 0)
                    Fail("An equipment callback arrived off the game thread; capture is incomplete.");
                if (IsFaulted || _source != null && !_source.IsCurrent())
                {
                    // Returns either way, so a faulted instance stops sending but stays tracked
                    // until disposed.
                    if (!IsFaulted) Fail("The retained equipment source lifetime ended."); return;
                }
                if (_bridge == null) return;
                BoltEntity target;
                if (!Current(out target)) { Dispose(); return; }
                if (!_bridge.IsGameplayActive) return;
                if (_server || _count == 0) return;
                long now = Stopwatch.GetTimestamp();
                if (!_inFlight)
                {
                    if (_hasSent && now - _lastSend < SendInterval) return;
                    // Stops at uint.MaxValue so the pre-increment never wraps to 0, which the
                    // server would never accept as _sequence + 1.
                    if (_sequence == uint.MaxValue) { Fail("Equipment sequence exhausted."); return; }
                    // The frame copies the head change and carries receipt None, which marks it as
                    // a request to the server.
                    _pending = new PlayerEquipmentFrame(
                        _plan.Id, _plan.Generation, _bridge.NetworkId,
                        ++_sequence, _queue[_head], PlayerEquipmentReceipt.None);
                    _inFlight = true; _firstAttempt = now;
                }
                else
                {
                    if (now - _firstAttempt >= ReceiptTimeout)
                    {
                        Fail("Equipment receipt timed out; server application may be unconfirmed."); return;
                    }
                    if (_hasSent && now - _lastSend < RetryInterval) return;
                }
                // Reached for a new frame and for a due resend; both send the same _pending.
                Send(_pending, now);
            }
            catch (Exception exception) { Fail("Equipment pump failed (" + exception.GetType().Name + ")."); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Client only. PlayerArmourSource may take the change first, and then it is not queued. An
        /// invalid change or a full queue sets IsFaulted. The slot after the tail wraps: with head
        /// 60 and count 5 the change goes to (60 + 5) % 64 = 1.
        /// </summary>
        private void Enqueue(in PlayerEquipmentChange change)
        {
            if (!OnThread || _disposed || IsFaulted || _server) return;
            if (PlayerArmourSource.TryObserveEquipment(_bridge, in change)) return;
            if (!change.IsValid) { Fail("Unsupported or invalid equipment callback arguments."); return; }
            if (_count == QueueCapacity) { Fail("Equipment callback queue overflow; resynchronization required."); return; }
            _queue[(_head + _count) % QueueCapacity] = change; _count++;
        }

        /// <summary>
        /// Client role: the target must be the local player entity and must not be owned by this
        /// peer. Server role: Bolt must run as server, own the target, and the retained setup must
        /// still be bound to it. Returns false once disposed or unbound.
        /// </summary>
        private bool Current(out BoltEntity target)
        {
            target = null;
            if (_bridge == null || !_bridge.TryReadCurrentTarget(out target) || _disposed) return false;
            if (!_server) return !target.isOwner && Same(target, LocalPlayer.Entity);
            return BoltNetwork.isServer && target.isOwner && Live(_setup) && Same(_setup.entity, target);
        }

        /// <summary>
        /// Frames from any other peer, frames that do not decode, and frames whose migration id,
        /// generation or network id differ are dropped silently before _busy is taken.
        /// </summary>
        private void Receive(Datagram datagram)
        {
            PlayerEquipmentFrame frame;
            if (!OnThread || _disposed || _busy || datagram == null || _bridge == null
                || !_bridge.IsGameplayActive || !ReferenceEquals(datagram.Peer, _bridge.Peer)
                || !PlayerEquipmentWire.TryRead(datagram.Payload.Span, out frame)
                || frame.MigrationId != _plan.Id || frame.Generation != _plan.Generation
                || frame.NetworkId != _bridge.NetworkId) return;
            _busy = true;
            try
            {
                BoltEntity target;
                if (!Current(out target)) { Dispose(); return; }

                // Client branch: only a receipt for the exact pending sequence and change counts.
                // Applied or Ignored releases the head. Any other receipt sets IsFaulted and
                // leaves the head queued.
                if (!_server)
                {
                    if (IsFaulted || !_inFlight || frame.Receipt == PlayerEquipmentReceipt.None
                        || frame.Sequence != _pending.Sequence || frame.Change != _pending.Change) return;
                    if (frame.Receipt != PlayerEquipmentReceipt.Applied
                        && frame.Receipt != PlayerEquipmentReceipt.Ignored)
                    { Fail("Server equipment publication " + frame.Receipt + "; resynchronization required."); return; }
                    // The slot is cleared before the head advances, and clearing _inFlight lets
                    // the next Pump build a frame from the new head.
                    _queue[_head] = default(PlayerEquipmentChange);
                    _head = (_head + 1) % QueueCapacity;
                    _count--;
                    _inFlight = false;
                    return;
                }

                // Server branch: only request frames are handled, at most one per SendInterval,
                // and the throttle also applies to retransmissions.
                if (frame.Receipt != PlayerEquipmentReceipt.None) return;
                long now = Stopwatch.GetTimestamp();
                if (_hasReceived && now - _lastReceive < SendInterval) return;
                _lastReceive = now; _hasReceived = true;
                // A repeat of the last handled request gets the stored receipt again without a
                // second publication. With 4 last accepted, frame 4 resends the receipt, frame 5
                // is published, and frame 6 is dropped.
                if (frame.Sequence == _lastReceipt.Sequence && frame.Change == _lastReceipt.Change) { Send(_lastReceipt, now); return; }
                if (IsFaulted || _sequence == uint.MaxValue || frame.Sequence != _sequence + 1u) return;
                // The sequence advances before publishing, so a request that fails to publish is
                // not published again under the same number.
                _sequence = frame.Sequence;
                PlayerEquipmentReceipt receipt = Publish(target, frame.Change, out string detail);
                _lastReceipt = frame;
                _lastReceipt.Receipt = receipt;
                if (receipt != PlayerEquipmentReceipt.Applied && receipt != PlayerEquipmentReceipt.Ignored)
                    Fail(detail);
                Send(_lastReceipt, now);
            }
            catch (Exception exception) { Fail("Equipment receive failed (" + exception.GetType().Name + ")."); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Uses a stack buffer of the fixed wire length. _lastSend is stamped before the send, so
        /// throttling counts attempts whatever the result. Only the three listed results set
        /// IsFaulted; any other result is not treated as failure here.
        /// </summary>
        private void Send(in PlayerEquipmentFrame frame, long now)
        {
            if (_disposed || _bridge?.IsGameplayActive != true) return;
            Span<byte> buffer = stackalloc byte[PlayerEquipmentWire.Length];
            PlayerEquipmentWire.Write(in frame, buffer);
            _lastSend = now; _hasSent = true;
            DatagramSendResult result = Datagrams.Send(_bridge.Peer, buffer);
            if (result == DatagramSendResult.PeerUnavailable || result == DatagramSendResult.NotEnrolled || result == DatagramSendResult.Failed)
                Fail("Equipment transport became unavailable (" + result + ").");
        }

        /// <summary>
        /// Does not dispose or unregister. It stops the callbacks, and Pump stops sending once
        /// IsFaulted is set. The detach result is not checked here; SubscriptionsDetached reports
        /// it.
        /// </summary>
        private void Fail(string detail)
        {
            if (!IsFaulted) Detail = detail;
            IsFaulted = true;
            _source?.TryDetach();
        }

        private bool OnThread { get { return Environment.CurrentManagedThreadId == _thread; } }
        /// <summary>
        /// Reading it off the owner thread has a side effect: it records the stray callback for
        /// Pump to report.
        /// </summary>
        private bool OnCallbackThread
        {
            get
            {
                if (OnThread) return true;
                Interlocked.Exchange(ref _wrongThreadCallback, 1); return false;
            }
        }
        /// <summary>
        /// A retired bridge ends this instance the same way a stale target does.
        /// </summary>
        private void OnBridgeRetired() { Dispose(); }
        /// <summary>
        /// Throws off the owner thread. _disposed is set first, so handlers, Receive and Pump go
        /// inert before teardown. A failed detach sets IsFaulted with its own detail, and _source
        /// is kept so SubscriptionsDetached stays false. The queue, server references and prepared
        /// modules are cleared. Active removal is left to Tick's sweep while a pump pass runs.
        /// </summary>
        public void Dispose()
        {
            if (!OnThread) throw new InvalidOperationException("Dispose equipment on its game thread.");
            _disposed = true;
            if (_source != null && !_source.TryDetach())
            {
                IsFaulted = true;
                Detail = "Equipment callbacks are inert, but native subscription teardown is unconfirmed.";
            }
            if (_source != null && _source.IsDetached) _source = null;
            if (_registered)
            {
                _bridge.Retired -= OnBridgeRetired;
                Datagrams.Received -= Receive;
                _registered = false;
            }
            Array.Clear(_queue); _count = 0; _inFlight = false; _authorize = null; _setup = null;
            _preparedHeldModules = null;
            if (_tracked && !_pumpingAll) Active.Remove(this);
            _tracked = false;
        }
        /// <summary>
        /// Null, a collected Il2Cpp wrapper, and a destroyed Unity object, through its bool
        /// conversion, all count as not live.
        /// </summary>
        private static bool Live(UnityEngine.Object value)
        { return value != null && !value.WasCollected && value; }

        /// <summary>
        /// Identity is the native pointer, so two different managed wrappers around the same native
        /// object compare as the same.
        /// </summary>
        private static bool Same(UnityEngine.Object a, UnityEngine.Object b)
        { return Live(a) && Live(b) && a.Pointer == b.Pointer; }

        /// <summary>
        /// Checks run before any write: role and current target (Rejected), an ignored removal, the
        /// state, the authorization delegate, a recheck of target and state pointer, then Preflight
        /// and another recheck. applied is set just before the first write, so an exception
        /// afterwards reports Unconfirmed and one before it reports Unsupported.
        /// </summary>
        private PlayerEquipmentReceipt PublishCore(BoltEntity target, in PlayerEquipmentChange change, out string detail)
        {
            detail = "Equipment publication is not authorized.";
            bool applied = false;
            try
            {
                BoltEntity current;
                if (!_server || _authorize == null || !change.IsValid
                    || !Current(out current) || !Same(current, target)) return PlayerEquipmentReceipt.Rejected;
                if (change.Kind == PlayerEquipmentKind.HeldRemoved && change.Flag) return PlayerEquipmentReceipt.Ignored;
                // The state is fetched once. Its native pointer is what the later rechecks
                // compare, and a null state from GetState makes those comparisons fail.
                IPlayerState state = target.GetState<IPlayerState>();
                if (state == null || state.WasCollected) return PlayerEquipmentReceipt.Unsupported;
                // The delegate may supply the held item and the rejection detail. The target is
                // checked again right after it because the call can run arbitrary code.
                PlayerEquipmentDecision decision = _authorize(_bridge, in change, out ItemInstance heldItem, out detail);
                if (decision == PlayerEquipmentDecision.Unsupported) return PlayerEquipmentReceipt.Unsupported;
                if (decision != PlayerEquipmentDecision.Approved) return PlayerEquipmentReceipt.Rejected;
                if (!Current(out current) || !Same(current, target) || current.GetState<IPlayerState>()?.Pointer != state.Pointer) { detail = "Equipment target changed during authorization."; return PlayerEquipmentReceipt.Rejected; }
                HeldModulePublication modules;
                if (!Preflight(state, in change, heldItem, out modules, out detail)) return PlayerEquipmentReceipt.Unsupported;
                if (!Current(out current) || !Same(current, target) || current.GetState<IPlayerState>()?.Pointer != state.Pointer) return PlayerEquipmentReceipt.Rejected;
                applied = true;
                switch (change.Kind)
                {
                    // Appearance fields are written first and the held item is added. Then
                    // PublishModules sets every snapshotted module field back to the prepared
                    // values, writing only those that differ.
                    case PlayerEquipmentKind.HeldInitialized:
                        modules.PublishAppearance(state);
                        _setup.AddHeldItem(heldItem);
                        if (modules.RestorePerishable) _setup.TryAddRightHandItemPerishableState(heldItem);
                        modules.Expected.PublishModules(state);
                        break;
                    // No module field is written for a removal. The Removal expectation built in
                    // Preflight is still checked by Confirms after the write.
                    case PlayerEquipmentKind.HeldRemoved:
                        _setup.RemoveHeldItem(change.Value);
                        break;
                    case PlayerEquipmentKind.ClothingEquipped:
                        // Only the id reaches the setup; no item instance is passed.
                        _setup.OnClothingEquipped(change.Value, null);
                        break;
                    case PlayerEquipmentKind.ClothingUnequipped:
                        _setup.OnClothingUnequipped(change.Value, null);
                        break;
                    case PlayerEquipmentKind.ArmourEquipped:
                        // ToSlot is the wearable slot index, checked against the array length in
                        // Preflight.
                        state.PlayerArmourIds[change.ToSlot] = change.Value;
                        break;
                    case PlayerEquipmentKind.ArmourUnequipped:
                    case PlayerEquipmentKind.ArmourBroken:
                        state.PlayerArmourIds[change.ToSlot] = 0;
                        break;
                    case PlayerEquipmentKind.RaceChanged:
                        state.PlayerRace = change.Value;
                        break;
                    case PlayerEquipmentKind.RightHandLit:
                        state.RightHandItemIsLit = change.Flag;
                        break;
                    // The replicated transfer object is changed field by field in place; no new
                    // object is assigned.
                    case PlayerEquipmentKind.SlotTransferred:
                        HeldItemSlotTransfer transfer = state.HeldItemEquipSlotTransfer;
                        transfer.ItemId = change.Value;
                        transfer.FromSlot = change.FromSlot;
                        transfer.ToSlot = change.ToSlot;
                        break;
                    default:
                        throw new InvalidOperationException("Unknown equipment callback.");
                }
                // The post-write check requires the same target and state, the per-kind ReadBack,
                // and, when modules were prepared, a match of every expected module field and of
                // the item. A failure here is reported as not to be replayed.
                if (!Current(out current) || !Same(current, target) || current.GetState<IPlayerState>()?.Pointer != state.Pointer || !ReadBack(state, in change) || modules != null && !modules.Confirms(state))
                {
                    detail = "Equipment write or current target could not be confirmed; do not replay it.";
                    return PlayerEquipmentReceipt.Unconfirmed;
                }
                detail = "Authorized equipment callback published to the current server-owned player.";
                return PlayerEquipmentReceipt.Applied;
            }
            catch (Exception exception)
            {
                detail = "Equipment publication failed (" + exception.GetType().Name + ").";
                return applied ? PlayerEquipmentReceipt.Unconfirmed : PlayerEquipmentReceipt.Unsupported;
            }
        }

        /// <summary>
        /// For callers that only need the yes or no answer; the prepared publication is discarded.
        /// </summary>
        internal static bool Preflight(IPlayerState state, in PlayerEquipmentChange change, ItemInstance heldItem, out string detail)
        {
            HeldModulePublication unsupported;
            return Preflight(state, in change, heldItem, out unsupported, out detail);
        }

        // Prepare and decode every authorization-dependent native effect before
        // the first write.
        private static bool Preflight(
            IPlayerState state, in PlayerEquipmentChange change, ItemInstance heldItem,
            out HeldModulePublication modules, out string detail)
        {
            modules = null;
            detail = "Equipment state shape or item definition is unsupported.";
            // Every kind except lit and race carries an item id in Value, and that id must resolve
            // in the item database to a live entry with the same id.
            switch (change.Kind)
            {
                case PlayerEquipmentKind.RightHandLit:
                case PlayerEquipmentKind.RaceChanged:
                    break;
                default:
                    ItemData data = ItemDatabaseManager.ItemById(change.Value);
                    if (!Live(data) || data.Id != change.Value) return false;
                    break;
            }
            switch (change.Kind)
            {
                // Adding needs valid held ids, the item not yet held, a free slot marked by 0, and
                // a valid module state. It then prepares the exact module publication from the
                // authorized item.
                case PlayerEquipmentKind.HeldInitialized:
                    if (!ValidIds(state.HeldItems) || Contains(state.HeldItems, change.Value)
                        || !Contains(state.HeldItems, 0) || !ValidHeldState(state)) return false;
                    return TryPrepareHeldModules(state, heldItem, change.Value, out modules, out detail);
                case PlayerEquipmentKind.HeldRemoved:
                    if (!ValidIds(state.HeldItems) || !Contains(state.HeldItems, change.Value) || !ValidHeldState(state)) return false;
                    // The database entry is the one verified live above. Its id and equipment slot
                    // decide which expected module fields are cleared.
                    modules = HeldModulePublication.Removal(state, ItemDatabaseManager.ItemById(change.Value));
                    return true;
                case PlayerEquipmentKind.ClothingEquipped:
                    // Passes when the item is already worn or a 0 slot is free.
                    return ValidIds(state.PlayerClothingIds) && HasSpaceOrItem(state.PlayerClothingIds, change.Value);
                case PlayerEquipmentKind.ClothingUnequipped:
                    return ValidIds(state.PlayerClothingIds);
                case PlayerEquipmentKind.ArmourEquipped:
                    // Only the upper bound of ToSlot is checked here.
                    return ValidIds(state.PlayerArmourIds) && change.ToSlot < state.PlayerArmourIds.Length;
                case PlayerEquipmentKind.ArmourUnequipped:
                case PlayerEquipmentKind.ArmourBroken:
                    // Accepts a slot that holds this id or is already empty, so a repeated unequip
                    // still passes.
                    return ValidIds(state.PlayerArmourIds) && change.ToSlot < state.PlayerArmourIds.Length
                        && (state.PlayerArmourIds[change.ToSlot] == change.Value
                            || state.PlayerArmourIds[change.ToSlot] == 0);
                case PlayerEquipmentKind.SlotTransferred:
                    return ValidIds(state.HeldItems) && Contains(state.HeldItems, change.Value)
                        && state.HeldItemEquipSlotTransfer != null
                        && !state.HeldItemEquipSlotTransfer.WasCollected;
                case PlayerEquipmentKind.RightHandLit:
                case PlayerEquipmentKind.RaceChanged:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The weapon-mod array needs 1 to 32 entries, each with a non-negative item id and 1 to 16
        /// mod slots. Non-zero item ids must be distinct, while 0 marks a free entry and may
        /// repeat. The perishable time must be finite, and the dismember and slot-transfer objects
        /// must exist.
        /// </summary>
        private static bool ValidHeldState(IPlayerState state)
        {
            Bolt.NetworkArray_Objects<HeldItemWeaponMods> weapons = state.HeldItemsWeaponMods;
            if (weapons == null || weapons.WasCollected || weapons.Length < 1 || weapons.Length > MaxStateItems) return false;
            for (int i = 0; i < weapons.Length; i++)
            {
                if (weapons[i] == null || weapons[i].WasCollected || weapons[i].ItemId < 0
                    || weapons[i].WeaponModIds == null || weapons[i].WeaponModIds.WasCollected
                    || weapons[i].WeaponModIds.Length < 1 || weapons[i].WeaponModIds.Length > MaxWeaponMods) return false;
                for (int j = 0; j < i; j++)
                    if (weapons[i].ItemId != 0 && weapons[i].ItemId == weapons[j].ItemId) return false;
            }
            return state.HeldRightHandItemPerishableState != null && !state.HeldRightHandItemPerishableState.WasCollected
                && float.IsFinite(state.HeldRightHandItemPerishableState.TimeRemainingInState)
                && state.HeldRightHandItemDismemberState != null && !state.HeldRightHandItemDismemberState.WasCollected
                && state.HeldItemEquipSlotTransfer != null && !state.HeldItemEquipSlotTransfer.WasCollected;
        }

        /// <summary>
        /// 1 to 32 entries, none negative. Contains and HasSpaceOrItem also return false for an
        /// array that fails this check.
        /// </summary>
        private static bool ValidIds(Bolt.NetworkArray_Integer values)
        {
            if (values == null || values.WasCollected || values.Length < 1 || values.Length > MaxStateItems) return false;
            for (int i = 0; i < values.Length; i++) if (values[i] < 0) return false;
            return true;
        }
        private static bool Contains(Bolt.NetworkArray_Integer values, int id)
        {
            if (!ValidIds(values)) return false;
            for (int i = 0; i < values.Length; i++) if (values[i] == id) return true;
            return false;
        }
        private static bool HasSpaceOrItem(Bolt.NetworkArray_Integer values, int id)
        { return Contains(values, id) || Contains(values, 0); }

        /// <summary>
        /// The per-kind postcondition after a write. Clothing unequip requires the id to be gone
        /// from every slot. The armour index was bounds-checked in Preflight before the write.
        /// </summary>
        private static bool ReadBack(IPlayerState state, in PlayerEquipmentChange change)
        {
            switch (change.Kind)
            {
                case PlayerEquipmentKind.HeldInitialized: return Contains(state.HeldItems, change.Value) && ValidHeldState(state);
                case PlayerEquipmentKind.HeldRemoved: return ValidIds(state.HeldItems)
                    && !Contains(state.HeldItems, change.Value) && ValidHeldState(state);
                case PlayerEquipmentKind.ClothingEquipped:
                    return Contains(state.PlayerClothingIds, change.Value);
                case PlayerEquipmentKind.ClothingUnequipped:
                    return ValidIds(state.PlayerClothingIds) && !Contains(state.PlayerClothingIds, change.Value);
                case PlayerEquipmentKind.ArmourEquipped:
                    return state.PlayerArmourIds[change.ToSlot] == change.Value;
                case PlayerEquipmentKind.ArmourUnequipped:
                case PlayerEquipmentKind.ArmourBroken:
                    return state.PlayerArmourIds[change.ToSlot] == 0;
                case PlayerEquipmentKind.RaceChanged: return state.PlayerRace == change.Value;
                case PlayerEquipmentKind.RightHandLit: return state.RightHandItemIsLit == change.Flag;
                case PlayerEquipmentKind.SlotTransferred:
                    return state.HeldItemEquipSlotTransfer.ItemId == change.Value
                        && state.HeldItemEquipSlotTransfer.FromSlot == change.FromSlot
                        && state.HeldItemEquipSlotTransfer.ToSlot == change.ToSlot;
                default: return false;
            }
        }

        /// <summary>
        /// Records the target and state pointers, the module snapshot, and copies of the held,
        /// clothing and armour ids. Matches requires all of them unchanged and the item as
        /// captured. EquipmentMatches is the weaker check used after publishing, when module fields
        /// are meant to differ.
        /// </summary>
        private sealed class PreparedHeldModules
        {
            internal readonly nint Target;
            internal readonly nint State;
            private readonly HeldModuleState _before;
            internal readonly HeldModulePublication Publication;
            private readonly int[] _held;
            private readonly int[] _clothing;
            private readonly int[] _armour;
            public PreparedHeldModules(nint target, nint state, HeldModuleState before,
                HeldModulePublication publication, int[] held, int[] clothing, int[] armour)
            { _before = before; Target = target; State = state; Publication = publication; this._held = held; this._clothing = clothing; this._armour = armour; }
            internal bool Matches(IPlayerState current)
            { return _before.Matches(current) && EquipmentMatches(current) && Publication.ConfirmsItem(); }
            internal bool EquipmentMatches(IPlayerState current)
            { return MatchesIds(current.HeldItems, _held) && MatchesIds(current.PlayerClothingIds, _clothing) && MatchesIds(current.PlayerArmourIds, _armour); }
            /// <summary>
            /// Element-wise and order-sensitive; a different length or an invalid array fails.
            /// </summary>
            private static bool MatchesIds(Bolt.NetworkArray_Integer values, int[] expected)
            {
                if (!ValidIds(values) || values.Length != expected.Length) return false;
                for (int index = 0; index < expected.Length; index++) if (values[index] != expected[index]) return false; return true;
            }
        }
        internal bool HasPreparedHeldModules { get { return _preparedHeldModules != null; } }
        /// <summary>
        /// Server only, and only with an accepted inventory baseline and nothing already prepared.
        /// The item must be held, and its module state and JSON save must equal the caller's
        /// expected values. Refresh mode may clear a weapon-mod entry the item no longer has mods
        /// for. Nothing is written, and an exception returns false without setting IsFaulted.
        /// </summary>
        internal bool TryPrepareHeldModuleRefresh(
            ItemInstance authoritativeItem, string expectedSave,
            PlayerInventoryModuleState expectedState, out string detail)
        {
            detail = "Held module preparation requires an idle, accepted server inventory and exact instance.";
            BoltEntity target;
            if (!OnThread || _busy || !_server || IsFaulted || _preparedHeldModules != null
                || _inventoryAuthority?.HasAcceptedBaseline != true
                || !Current(out target)) return false;
            _busy = true;
            try
            {
                IPlayerState state = target.GetState<IPlayerState>();
                if (authoritativeItem == null || authoritativeItem.WasCollected || state == null
                    || state.WasCollected || !ValidHeldState(state) || !ValidIds(state.HeldItems)
                    || !ValidIds(state.PlayerClothingIds) || !ValidIds(state.PlayerArmourIds)
                    || !Contains(state.HeldItems, authoritativeItem._itemID)
                    || expectedState == null || expectedSave == null
                    || expectedState != PlayerInventoryBaseline.CaptureModuleState(authoritativeItem)
                    || !PlayerInventoryBaseline.JsonEqual(
                        expectedSave, PlayerInventoryBaseline.CaptureModules(authoritativeItem))) return false;
                HeldModuleState before = new HeldModuleState(state);
                int[] held = CopyIds(state.HeldItems);
                int[] clothing = CopyIds(state.PlayerClothingIds);
                int[] armour = CopyIds(state.PlayerArmourIds);
                HeldModulePublication publication;
                if (!TryPrepareHeldModules(
                    state, authoritativeItem, authoritativeItem._itemID,
                    out publication, out detail, refresh: true)) return false;
                PreparedHeldModules prepared = new PreparedHeldModules(
                    target.Pointer, state.Pointer, before, publication,
                    held, clothing, armour);
                BoltEntity current;
                // The target, the state and every snapshotted value are checked again after
                // preparation, so a carrier changed during the work is not stored as prepared.
                if (!Current(out current) || current.Pointer != target.Pointer
                    || current.GetState<IPlayerState>()?.Pointer != state.Pointer
                    || !prepared.Matches(state)) {
                    detail = "Held instance or carrier changed during module preparation."; return false;
                }
                _preparedHeldModules = prepared;
                detail = "Exact held module publication prepared without writes; activation is still required.";
                return true;
            }
            catch (Exception exception)
            { detail = "Held module preparation failed: " + exception.Message; return false; }
            finally { _busy = false; }
        }
        /// <summary>
        /// Requires active gameplay and the same target and state pointers as at preparation, with
        /// nothing changed since.
        /// </summary>
        internal bool TryPublishPreparedHeldModules(out string detail)
        {
            detail = "Held module publication requires the active, unchanged prepared server carrier.";
            BoltEntity target;
            if (!OnThread || _busy || !_server || IsFaulted || _bridge?.IsGameplayActive != true
                || _preparedHeldModules == null || !Current(out target)) return false;
            _busy = true;
            bool attempted = false;
            try
            {
                PreparedHeldModules prepared = _preparedHeldModules;
                IPlayerState state = target.GetState<IPlayerState>();
                if (target.Pointer != prepared.Target || state == null || state.WasCollected
                    || state.Pointer != prepared.State || !prepared.Matches(state)) return false;
                // Cleared before writing, so a failed publication cannot be retried from the same
                // preparation.
                _preparedHeldModules = null;
                attempted = true;
                prepared.Publication.Expected.PublishModules(state);
                BoltEntity current;
                // After writing, the held, clothing and armour ids must be unchanged, and the
                // module fields and item must match the expectation; otherwise IsFaulted is set.
                if (!Current(out current) || current.Pointer != prepared.Target
                    || current.GetState<IPlayerState>()?.Pointer != prepared.State
                    || !prepared.EquipmentMatches(state)
                    || !prepared.Publication.Confirms(state))
                {
                    Fail("Held module publication could not be confirmed; explicit recovery is required.");
                    detail = Detail; return false;
                }
                detail = "Typed held modules published and read back without changing inventory or equipment custody.";
                return true;
            }
            catch (Exception exception)
            {
                detail = "Held module publication failed: " + exception.Message;
                // An exception before the write returns false without setting IsFaulted; after it,
                // IsFaulted is set.
                if (attempted) Fail(detail);
                return false;
            }
            finally { _busy = false; }
        }
        /// <summary>
        /// Throws rather than silently failing when called off the owner thread or during another
        /// operation.
        /// </summary>
        internal void DiscardPreparedHeldModules()
        {
            if (!OnThread || _busy) throw new InvalidOperationException(
                "Discard prepared modules on their idle game thread.");
            _preparedHeldModules = null;
        }

        /// <summary>
        /// Snapshot of the module-related replicated fields plus the native pointer of every
        /// container, so Matches also detects a replaced object with equal values. Each caller
        /// shown here builds it only after ValidHeldState has passed, so the objects it reads
        /// exist.
        /// </summary>
        private sealed class HeldModuleState
        {
            private readonly nint _state;
            private readonly nint _weapons;
            private readonly nint _perishable;
            private readonly nint _dismember;
            private readonly nint _transfer;
            private readonly nint[] _weaponEntries;
            private readonly nint[] _weaponArrays;
            internal readonly int[] WeaponItems;
            internal readonly int[][] WeaponMods;
            internal int PerishableState, ActorType, ActorSeed, Plating, Variant;
            internal int TransferId, TransferFrom, TransferTo;
            internal float PerishableTime;
            internal bool Bloody;

            internal HeldModuleState(IPlayerState state)
            {
                _state = state.Pointer;
                Bolt.NetworkArray_Objects<HeldItemWeaponMods> weapons = state.HeldItemsWeaponMods;
                _weapons = weapons.Pointer; WeaponItems = new int[weapons.Length];
                WeaponMods = new int[weapons.Length][];
                _weaponEntries = new nint[weapons.Length]; _weaponArrays = new nint[weapons.Length];
                for (int i = 0; i < weapons.Length; i++)
                {
                    HeldItemWeaponMods entry = weapons[i];
                    Bolt.NetworkArray_Integer values = entry.WeaponModIds;
                    _weaponEntries[i] = entry.Pointer; _weaponArrays[i] = values.Pointer;
                    WeaponItems[i] = entry.ItemId; WeaponMods[i] = new int[values.Length];
                    for (int j = 0; j < values.Length; j++) WeaponMods[i][j] = values[j];
                }
                PerishableItemInstanceModuleBoltData perishable = state.HeldRightHandItemPerishableState;
                _perishable = perishable.Pointer;
                PerishableState = perishable.CurrentState;
                PerishableTime = perishable.TimeRemainingInState;
                DismemberItemInstanceModuleBoltData dismember = state.HeldRightHandItemDismemberState;
                _dismember = dismember.Pointer;
                ActorType = dismember.ActorTypeId; ActorSeed = dismember.ActorSeed; Bloody = dismember.IsBloody;
                Plating = state.RightHandItemPlatingState; Variant = state.RightHandVisualVariantNum;
                HeldItemSlotTransfer transfer = state.HeldItemEquipSlotTransfer;
                _transfer = transfer.Pointer; TransferId = transfer.ItemId;
                TransferFrom = transfer.FromSlot; TransferTo = transfer.ToSlot;
            }

            /// <summary>
            /// Compares pointers and values for every weapon entry and mod slot, the perishable,
            /// dismember and appearance fields, and the slot-transfer fields.
            /// </summary>
            internal bool Matches(IPlayerState state)
            {
                if (state == null || state.WasCollected || state.Pointer != _state || !ValidHeldState(state)) return false;
                Bolt.NetworkArray_Objects<HeldItemWeaponMods> weapons = state.HeldItemsWeaponMods;
                if (weapons.Pointer != _weapons || weapons.Length != WeaponItems.Length) return false;
                for (int i = 0; i < weapons.Length; i++)
                {
                    HeldItemWeaponMods entry = weapons[i]; Bolt.NetworkArray_Integer values = entry.WeaponModIds;
                    if (entry.Pointer != _weaponEntries[i] || values.Pointer != _weaponArrays[i]
                        || entry.ItemId != WeaponItems[i] || values.Length != WeaponMods[i].Length) return false;
                    for (int j = 0; j < values.Length; j++) if (values[j] != WeaponMods[i][j]) return false;
                }
                PerishableItemInstanceModuleBoltData perishable = state.HeldRightHandItemPerishableState;
                DismemberItemInstanceModuleBoltData dismember = state.HeldRightHandItemDismemberState;
                HeldItemSlotTransfer transfer = state.HeldItemEquipSlotTransfer;
                return perishable.Pointer == _perishable && perishable.CurrentState == PerishableState
                    && perishable.TimeRemainingInState.Equals(PerishableTime)
                    && dismember.Pointer == _dismember && dismember.ActorTypeId == ActorType
                    && dismember.ActorSeed == ActorSeed && dismember.IsBloody == Bloody
                    && state.RightHandItemPlatingState == Plating && state.RightHandVisualVariantNum == Variant
                    && transfer.Pointer == _transfer && transfer.ItemId == TransferId
                    && transfer.FromSlot == TransferFrom && transfer.ToSlot == TransferTo;
            }

            /// <summary>
            /// Writes only fields that differ from the snapshot values, index by index over the
            /// snapshot's shape. Slot-transfer fields are compared by Matches but not written here.
            /// </summary>
            internal void PublishModules(IPlayerState state)
            {
                for (int i = 0; i < WeaponItems.Length; i++)
                {
                    HeldItemWeaponMods entry = state.HeldItemsWeaponMods[i];
                    for (int j = 0; j < WeaponMods[i].Length; j++)
                        if (entry.WeaponModIds[j] != WeaponMods[i][j]) entry.WeaponModIds[j] = WeaponMods[i][j];
                    if (entry.ItemId != WeaponItems[i]) entry.ItemId = WeaponItems[i];
                }
                PerishableItemInstanceModuleBoltData perishable = state.HeldRightHandItemPerishableState;
                if (perishable.CurrentState != PerishableState) perishable.CurrentState = PerishableState;
                if (!perishable.TimeRemainingInState.Equals(PerishableTime)) perishable.TimeRemainingInState = PerishableTime;
                DismemberItemInstanceModuleBoltData dismember = state.HeldRightHandItemDismemberState;
                if (dismember.ActorTypeId != ActorType) dismember.ActorTypeId = ActorType;
                if (dismember.ActorSeed != ActorSeed) dismember.ActorSeed = ActorSeed;
                if (dismember.IsBloody != Bloody) dismember.IsBloody = Bloody;
                if (state.RightHandItemPlatingState != Plating) state.RightHandItemPlatingState = Plating;
                if (state.RightHandVisualVariantNum != Variant) state.RightHandVisualVariantNum = Variant;
            }
        }

        /// <summary>
        /// Expected holds the target module values; the flags choose which appearance writes and
        /// perishable restore happen. The item fields are captured for ConfirmsItem.
        /// </summary>
        private sealed class HeldModulePublication
        {
            internal readonly HeldModuleState Expected;
            internal bool PublishPlating, PublishVariant, RestorePerishable;
            private readonly ItemInstance _item;
            private readonly nint _itemPointer, _dataPointer;
            private readonly nint _moduleListPointer;
            private readonly nint[] _modulePointers;
            private readonly string _save;
            private readonly PlayerInventoryModuleState _moduleState;
            private readonly int _id;
            private readonly DismemberedLimbItemInstanceModule _limb;
            private readonly bool _bloody;
            private readonly VolumeContainerItemInstanceModule _volume;
            private readonly float _currentVolume;
            /// <summary>
            /// Without an item, as for Removal, only the state is snapshotted. With one, it records
            /// the item, data, module list and each module pointer, the JSON save and module state,
            /// limb bloodiness and container volume.
            /// </summary>
            internal HeldModulePublication(IPlayerState state, ItemInstance item = null)
            {
                Expected = new HeldModuleState(state); _item = item;
                if (item == null) return;
                _itemPointer = item.Pointer; _id = item._itemID;
                _dataPointer = item.Data.Pointer; _moduleListPointer = item._modules.Pointer;
                _modulePointers = new nint[item._modules.Count];
                for (int i = 0; i < _modulePointers.Length; i++)
                    _modulePointers[i] = item._modules[i].Pointer;
                _save = PlayerInventoryBaseline.CaptureModules(item);
                _moduleState = PlayerInventoryBaseline.CaptureModuleState(item);
                DismemberedLimbItemInstanceModule limb;
                if (item.TryGetModule(out limb))
                { _limb = limb; _bloody = limb.IsBloody; }
                VolumeContainerItemInstanceModule volume;
                if (item.TryGetModule(out volume))
                { _volume = volume; _currentVolume = volume.CurrentVolume; }
            }
            /// <summary>
            /// The native mod list must have 0 to 16 entries. When it is empty and no entry exists,
            /// nothing changes; an existing entry is cleared only in refresh mode. Otherwise the
            /// item's entry, or else the first free one, is used, and all mods must fit its slots.
            /// For example, mod ids 7 and 9 in a four-slot entry give 7, 9, 0, 0.
            /// </summary>
            internal bool PrepareWeaponMods(RangedWeaponItemInstanceModule ranged, int id, out string detail, bool refresh)
            {
                detail = "Native weapon-mod state cannot represent the complete source list.";
                if (ranged == null || ranged.WasCollected || ranged._weaponMods == null
                    || ranged._weaponMods.WasCollected || ranged._weaponMods.Count < 0 || ranged._weaponMods.Count > MaxWeaponMods)
                    return false;
                Il2CppSystem.Collections.Generic.List<WeaponMod> mods = ranged._weaponMods;
                int itemIndex = Array.IndexOf<int>(Expected.WeaponItems, id);
                if (mods.Count == 0)
                {
                    if (itemIndex < 0) return true;
                    if (!refresh) return false;
                    Expected.WeaponItems[itemIndex] = 0; Array.Clear(Expected.WeaponMods[itemIndex]); return true;
                }
                if (itemIndex < 0) itemIndex = Array.IndexOf<int>(Expected.WeaponItems, 0);
                if (itemIndex < 0 || mods.Count > Expected.WeaponMods[itemIndex].Length) return false;
                Il2CppSystem.Collections.Generic.List<WeaponMod> database = ItemDatabaseManager.WeaponMods;
                if (database == null || database.WasCollected) return false;
                Array.Clear(Expected.WeaponMods[itemIndex]);
                for (int i = 0; i < mods.Count; i++)
                {
                    WeaponMod mod = mods[i];
                    // Each mod must be live with a non-zero id and a live item for its mod item
                    // id. Exactly one database entry may carry that id, and it must be the same
                    // native object. Repeated ids are refused.
                    if (!Live(mod) || mod.Id == 0 || mod.ModItemId <= 0
                        || !Live(ItemDatabaseManager.ItemById(mod.ModItemId))) return false;
                    int matches = 0;
                    for (int j = 0; j < database.Count; j++)
                    {
                        WeaponMod candidate = database[j];
                        if (!Live(candidate) || candidate.Id != mod.Id) continue;
                        if (candidate.Pointer != mod.Pointer) return false; matches++;
                    }
                    if (matches != 1) return false;
                    for (int j = 0; j < i; j++) if (Expected.WeaponMods[itemIndex][j] == mod.Id) return false;
                    Expected.WeaponMods[itemIndex][i] = mod.Id;
                }
                Expected.WeaponItems[itemIndex] = id; return true;
            }
            /// <summary>
            /// Clears the weapon entry for the removed item. For a hand-held item it resets the
            /// perishable and bloodiness values, and it clears the transfer id when it names the
            /// item.
            /// </summary>
            internal static HeldModulePublication Removal(IPlayerState state, ItemData data)
            {
                HeldModulePublication publication = new HeldModulePublication(state);
                int item = Array.IndexOf<int>(publication.Expected.WeaponItems, data.Id);
                if (item >= 0) { publication.Expected.WeaponItems[item] = 0; Array.Clear(publication.Expected.WeaponMods[item]); }
                if (data._equipmentSlot == EquipmentSlot.HeldLeftOrRight)
                { publication.Expected.PerishableState = 0; publication.Expected.PerishableTime = 0f; publication.Expected.Bloody = false; }
                if (publication.Expected.TransferId == data.Id) publication.Expected.TransferId = 0;
                return publication;
            }
            /// <summary>
            /// Only the fields whose item module was found are written, from the prepared values.
            /// </summary>
            internal void PublishAppearance(IPlayerState state)
            {
                if (PublishPlating) state.RightHandItemPlatingState = Expected.Plating;
                if (PublishVariant) state.RightHandVisualVariantNum = Expected.Variant;
            }
            internal bool Confirms(IPlayerState state)
            { if (!Expected.Matches(state)) return false; return ConfirmsItem(); }
            /// <summary>
            /// True with no item. Otherwise the item, its data, the module list and each module
            /// must be the same native objects. Limb bloodiness and volume must be unchanged, and
            /// module state and JSON save must equal the captured ones.
            /// </summary>
            internal bool ConfirmsItem()
            {
                if (_item == null) return true;
                if (_item.WasCollected || _item.Pointer != _itemPointer || _item._itemID != _id
                    || !Live(_item.Data) || _item.Data.Pointer != _dataPointer
                    || _item._modules == null || _item._modules.WasCollected
                    || _item._modules.Pointer != _moduleListPointer
                    || _item._modules.Count != _modulePointers.Length) return false;
                for (int i = 0; i < _modulePointers.Length; i++)
                    if (_item._modules[i] == null || _item._modules[i].WasCollected
                        || _item._modules[i].Pointer != _modulePointers[i]) return false;
                if (_limb != null && (_limb.WasCollected || _limb.IsBloody != _bloody)
                    || _volume != null && (_volume.WasCollected
                        || !_volume.CurrentVolume.Equals(_currentVolume))) return false;
                return _moduleState == PlayerInventoryBaseline.CaptureModuleState(_item)
                    && PlayerInventoryBaseline.JsonEqual(
                        _save, PlayerInventoryBaseline.CaptureModules(_item));
            }
        }
        /// <summary>
        /// Allowlist of exact Il2Cpp type full names. A held item with any other module type is
        /// refused publication.
        /// </summary>
        private static bool KnownHeldModule(string type)
        {
            switch (type)
            {
                case "Sons.Inventory.RangedWeaponItemInstanceModule":
                case "Sons.Inventory.PerishableItemInstanceModule":
                case "Sons.Inventory.DismemberedLimbItemInstanceModule":
                case "Sons.Inventory.ItemPlatingItemInstanceModule":
                case "Sons.Inventory.VisualVariantItemInstanceModule":
                case "Sons.Inventory.ArrowUpgradeItemInstanceModule":
                case "Sons.Inventory.BloodRevealItemInstanceModule":
                case "Sons.Inventory.GPSLocatorItemInstanceModule":
                case "Sons.Inventory.StructureElementItemInstanceModule":
                case "Sons.Inventory.VolumeContainerItemInstanceModule": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Copies values so later changes to the replicated array do not alter the snapshot.
        /// </summary>
        private static int[] CopyIds(Bolt.NetworkArray_Integer ids)
        {
            int[] values = new int[ids.Length];
            for (int i = 0; i < values.Length; i++) values[i] = ids[i];
            return values;
        }
        /// <summary>
        /// The item must match the id, its data must be live, and it may have at most 32 modules,
        /// all of allowlisted types. An item without a ranged module is refused if the state still
        /// lists weapon mods for its id. Perishable state must be a defined enum value matching its
        /// state data, with a finite time from -1 to 3.1536E+07. A limb's actor type must be
        /// defined.
        /// </summary>
        private static bool TryPrepareHeldModules(
            IPlayerState state, ItemInstance item, int id,
            out HeldModulePublication publication, out string detail,
            bool refresh = false)
        {
            publication = null;
            detail = "The server must resolve the exact authorized held instance and bounded module data.";
            if (item == null || item.WasCollected || item._itemID != id) return false;
            ItemData data = item.Data;
            Il2CppSystem.Collections.Generic.List<ItemInstanceModule> modules = item._modules;
            if (!Live(data) || data.Id != id || modules == null || modules.WasCollected
                || modules.Count < 0 || modules.Count > MaxItemModules) return false;
            for (int i = 0; i < modules.Count; i++)
            {
                ItemInstanceModule module = modules[i];
                if (module == null || module.WasCollected) return false;
                string type = ((Il2CppSystem.Object)module).GetIl2CppType().FullName;
                if (!KnownHeldModule(type)) { detail = "No native held-publication mapping is established for " + type + "."; return false; }
            }
            HeldModulePublication candidate = new HeldModulePublication(state, item);
            RangedWeaponItemInstanceModule ranged;
            if (item.TryGetModule(out ranged))
            {
                if (!candidate.PrepareWeaponMods(ranged, id, out detail, refresh)) return false;
            }
            else if (Array.IndexOf<int>(candidate.Expected.WeaponItems, id) >= 0)
            { detail = "A stale native weapon-mod entry would attach mods absent from the authorized instance."; return false; }
            PerishableItemInstanceModule perishable;
            if (item.TryGetModule(out perishable)
                && (perishable == null || perishable.WasCollected
                    || !Enum.IsDefined(typeof(PerishableItemData.State), perishable._currentState)
                    || perishable.CurrentStateData == null || perishable.CurrentStateData.WasCollected
                    || perishable.CurrentStateData.State != perishable._currentState
                    || !float.IsFinite(perishable.TimeRemainingInState)
                    || perishable.TimeRemainingInState < -1f
                    || perishable.TimeRemainingInState > 3.1536E+07f)) return false;
            DismemberedLimbItemInstanceModule limb;
            if (item.TryGetModule(out limb) && (limb == null || limb.WasCollected || !Enum.IsDefined(typeof(global::Sons.Ai.Vail.VailActorTypeId), limb.ActorType))) return false;
            // For hand-held items the perishable and limb values come from the instance, with 0, 0
            // and false when absent. The perishable state is restored separately only for a
            // perishable item without a limb module.
            if (data._equipmentSlot == EquipmentSlot.HeldLeftOrRight)
            {
                candidate.Expected.PerishableState = data.IsPerishable && perishable != null ? (int)perishable.CurrentStateData.State : 0;
                candidate.Expected.PerishableTime = data.IsPerishable && perishable != null ? perishable.TimeRemainingInState : 0f;
                if (limb != null)
                { candidate.Expected.ActorType = (int)limb.ActorType; candidate.Expected.ActorSeed = limb.ActorSeed; candidate.Expected.Bloody = limb.IsBloody; }
                else candidate.Expected.Bloody = false;
                candidate.RestorePerishable = data.IsPerishable && perishable != null && limb == null;
            }
            ItemPlatingItemInstanceModule plating;
            if (data.CanBePlated && item.TryGetModule(out plating))
            {
                if (plating == null || plating.WasCollected) return false;
                // Plating is published as 1 or 0, and only for items that can be plated and carry
                // the module.
                candidate.PublishPlating = true; candidate.Expected.Plating = plating.IsPlated ? 1 : 0;
            }
            VisualVariantItemInstanceModule variant;
            if (data.HasVisualVariant && item.TryGetModule(out variant))
            {
                if (variant == null || variant.WasCollected) return false;
                candidate.PublishVariant = true; candidate.Expected.Variant = variant.GetVariantNum();
            }
            publication = candidate;
            detail = "All native module saves retained; native held fields prepared from the authorized instance.";
            return true;
        }

        /// <summary>
        /// Outside the inventory-command path, an authority may claim the change as a native equip
        /// notification; it is then Ignored without writing. After PublishCore the authority may
        /// replace the receipt and detail.
        /// </summary>
        private PlayerEquipmentReceipt Publish(BoltEntity target, in PlayerEquipmentChange change, out string detail, bool inventoryCommand=false)
        {
            if (!inventoryCommand && (_inventoryAuthority?.TryConsumeEnforcedEquipNotification(in change) ?? false))
            { detail = "Native equip notification observed; only the separate exact custody receipt may publish equipment."; return PlayerEquipmentReceipt.Ignored; }
            PlayerEquipmentReceipt result = PublishCore(target,in change,out detail);
            return _inventoryAuthority == null ? result : _inventoryAuthority.CompletePublication(in change,result,ref detail);
        }

        /// <summary>
        /// The authority-driven entry point. An instance that is not idle, not a server or not
        /// current returns Unconfirmed rather than Rejected, and _busy blocks Pump and Receive
        /// during the call.
        /// </summary>
        internal PlayerEquipmentReceipt PublishInventoryCommand(in PlayerEquipmentChange change,out string detail)
        {
            detail="Equipment publication needs its idle, current server endpoint.";
            BoltEntity target;
            if(!OnThread||_busy||!_server||IsFaulted||!Current(out target))return PlayerEquipmentReceipt.Unconfirmed;
            _busy=true;
            try{return Publish(target,in change,out detail,true);}
            finally{_busy=false;}
        }

        /// <summary>
        /// Replaces the authority, or clears it with null. Publish and TryPrepareHeldModuleRefresh
        /// read it.
        /// </summary>
        internal void BindInventoryAuthority(PlayerInventoryAuthority authority)
        { _inventoryAuthority=authority; }
    }
}
