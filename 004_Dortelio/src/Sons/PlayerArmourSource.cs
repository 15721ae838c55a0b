using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Wearable.Armour;
using Sons.Wearable.Clothing;
using Sons.Wearable;
using UnityEngine;
using Dortelio.Loader;
using Dortelio.Sons.Combat;
using PlayerArmourState = Dortelio.Sons.PlayerArmourAuthority.State;
using Dortelio.Sons;

namespace Dortelio.Sons
{
    // Captures and endpoint-composes the retained adjacent armour graph.
    internal sealed class PlayerArmourSource : IDisposable
    {
        /// <summary>
        /// Every prepared, not yet disposed source. The static hooks search this list to map a
        /// native armour or clothing system to its owner, and TryPrepare refuses a second source
        /// for a system already listed.
        /// </summary>
        private static readonly List<PlayerArmourSource> Owners = new List<PlayerArmourSource>();
        private readonly PlayerBridge _bridge;
        private readonly PlayerInventoryEnforcement _inventory;
        private readonly PlayerArmourAuthority.Snapshot _baseline;
        private readonly StrictCombatArmour _original;
        private readonly PlayerStats _stats;
        private readonly PlayerClothingSystem _clothing;
        private readonly GameObject _root;
        /// <summary>
        /// Captured at construction. Current and Dispose reject calls from any other thread.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Snapshot of the before-load counter. Current fails as soon as a new load has begun after
        /// preparation.
        /// </summary>
        private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
        /// <summary>
        /// One flag per slot, set when this source breaks that slot's piece. NativeMatches then
        /// checks the broken-piece identity instead of the empty-slot instance.
        /// </summary>
        private readonly bool[] _broken;
        /// <summary>
        /// The ArmourInstance held by each slot at construction. Unequipped, unbroken slots must
        /// keep it, and broken slots must see it destroyed before effects are confirmed.
        /// </summary>
        private readonly Il2CppObjectBase[] _initialInstances;
        /// <summary>
        /// The one delegate instance that is combined into OnArmourBroken and later removed from
        /// it. Removal only works because this exact reference is kept.
        /// </summary>
        private readonly Il2CppSystem.Action<ArmourPiece, WearableSlots> _brokenObserver;
        private PlayerArmourState _state;
        /// <summary>
        /// The accepted transaction. TryBegin assigns it only after a successful inventory
        /// reservation, and only TryComplete clears it. While it is set, TryBegin refuses any new
        /// command.
        /// </summary>
        private PlayerArmourRoute.Command _command;
        /// <summary>
        /// Index of the change currently executing, or -1 outside the change loop. The hooks use it
        /// to fetch the expected slot change.
        /// </summary>
        private int _change = -1;
        private bool _attempted;
        private bool _effectsApplied;
        private bool _effectsConfirmed;
        private bool _executing;
        private bool _observerAdded;
        /// <summary>
        /// Per-break callback counters. They are reset before each break, and each must end at
        /// exactly 1.
        /// </summary>
        private int _nativeCallbacks;
        private int _equipmentCallbacks;

        /// <summary>
        /// Commands must quote this value as BeforeRevision. It advances only in TryComplete.
        /// </summary>
        internal ulong Revision { get; private set; }
        /// <summary>
        /// Transaction numbers must rise strictly; TryBegin rejects any number at or below this
        /// one.
        /// </summary>
        internal ulong LastTransaction { get; private set; }
        internal bool IsDisposed { get; private set; }
        internal string FailureReason { get; private set; }
        internal bool HasPendingCustody => _command != null;
        /// <summary>
        /// True only for an outstanding command whose effects were confirmed, with no failure and
        /// no disposal.
        /// </summary>
        internal bool EffectsApplied => _command != null && _effectsConfirmed && FailureReason == null && !IsDisposed;
        private PlayerArmourSystem System => _original.System;

        /// <summary>
        /// Starts from the baseline armour state, sizes the per-slot arrays by its slot count and
        /// records each retained slot's current instance. Registration and subscription happen
        /// later, in TryPrepare, once its checks pass.
        /// </summary>
        private PlayerArmourSource(PlayerBridge bridge, PlayerInventoryEnforcement inventory,
            PlayerArmourAuthority.Snapshot baseline, PlayerStats stats, StrictCombatArmour original)
        {
            _bridge = bridge; _inventory = inventory; _baseline = baseline; _stats = stats; _original = original;
            _clothing = original.System._clothingSystem; _root = global::TheForest.Utils.LocalPlayer.GameObject;
            _state = baseline.Armour; _broken = new bool[_state.SlotCount];
            _initialInstances = new Il2CppObjectBase[_state.SlotCount];
            for (int i = 0; i < _initialInstances.Length; i++)
            {
                _initialInstances[i] = original.GetRetainedSlotData(i).ArmourInstance;
            }
            _brokenObserver = new Action<ArmourPiece, WearableSlots>(ObserveNativeBreak);
        }

        internal static bool TryPrepare(PlayerBridge bridge, PlayerInventoryEnforcement inventory,
            PlayerArmourAuthority.Snapshot baseline, out PlayerArmourSource source, out string detail)
        {
            // This generic refusal text stays in place for every early false return that does not
            // come from an exception.
            source = null; detail = "Armour source requires installed gates and the exact retained inactive source graph.";
            // Requires installed hooks, the thread that installed them, a client bridge that is
            // neither disposed nor yet gameplay-active, a baseline for the bridge's plan and
            // readable player stats.
            if (!_installed || Environment.CurrentManagedThreadId != _hookThread || bridge == null || bridge.IsServer ||
                bridge.IsDisposed || bridge.IsGameplayActive || baseline?.Plan != bridge.Plan ||
                inventory == null || !inventory.TryReadStatProjectionActor(bridge, out PlayerStats stats))
            {
                return false;
            }
            try
            {
                if (!baseline.TryRetainSourceGraph(stats, inventory.Baseline, out StrictCombatArmour original))
                {
                    return false;
                }
                // Only one source may own a given native armour system, compared by native
                // pointer.
                foreach (PlayerArmourSource owner in Owners)
                {
                    if (Same(owner.System, original.System))
                    {
                        return false;
                    }
                }
                PlayerArmourSource prepared = new PlayerArmourSource(bridge, inventory, baseline, stats, original);
                // The live system must already equal the baseline state before the source is bound
                // or registered.
                if (!prepared.NativeMatches(prepared._state))
                {
                    return false;
                }
                if (!inventory.TryBindArmourSource(prepared, bridge))
                {
                    return false;
                }
                // Registration, retirement subscription and observer chaining happen only after
                // inventory binding has succeeded.
                Owners.Add(prepared);
                source = prepared;
                bridge.Retired += prepared.Dispose;
                // Set before subscribing, so Dispose still attempts removal even if
                // SystemSubscribe throws partway through.
                prepared._observerAdded = true;
                SystemSubscribe(prepared);
                detail = "Original armour graph and source account prepared; no native damage or gameplay activation.";
                return true;
            }
            catch (Exception exception)
            {
                source?.Fail(exception.Message);
                detail = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends the observer after any existing handlers using the Il2Cpp Delegate.Combine and
        /// casts the result back to the typed action. When no handler exists, the observer is
        /// assigned directly.
        /// </summary>
        private static void SystemSubscribe(PlayerArmourSource owner)
        {
            Il2CppSystem.Action<ArmourPiece, WearableSlots> current = owner.System.OnArmourBroken;
            owner.System.OnArmourBroken = current == null ? owner._brokenObserver :
                Il2CppSystem.Delegate.Combine(current, owner._brokenObserver).Cast<Il2CppSystem.Action<ArmourPiece, WearableSlots>>();
        }

        /// <summary>
        /// Validity gate used at every stage and inside the hooks. It requires the same thread, no
        /// disposal or failure and no new load. The bridge target must be the local player's entity
        /// and must not be locally owned. Root, stats, armour system and clothing must still be the
        /// LocalPlayer objects, alive and parented under the root. Finally, inventory enforcement
        /// must still accept this source.
        /// </summary>
        internal bool Current()
        {
            if (Environment.CurrentManagedThreadId != _thread || IsDisposed || FailureReason != null ||
                _load != SaveLifecycle.State.BeforeLoadCount || !_bridge.Peer.IsCurrent || _bridge.IsDisposed ||
                !_bridge.TryReadCurrentTarget(out BoltEntity entity) || !Same(entity, global::TheForest.Utils.LocalPlayer.Entity) ||
                entity.isOwner || !Same(_root, global::TheForest.Utils.LocalPlayer.GameObject) || !Live(_root) ||
                !Live(_stats) || !Same(_stats, global::TheForest.Utils.LocalPlayer.Stats) ||
                !Same(_stats._armourSystem, System) || !Live(System) ||
                !Same(_clothing, global::TheForest.Utils.LocalPlayer.ClothingSystem) ||
                !Same(System._clothingSystem, _clothing) || !Live(_clothing) ||
                !_stats.transform.IsChildOf(_root.transform) || !System.transform.IsChildOf(_root.transform) ||
                !_clothing.transform.IsChildOf(_root.transform) || !_inventory.ArmourSourceCurrent(this))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// An early false return here is a plain refusal with no Fail: the source is stale,
        /// gameplay is inactive, work is already running or pending, or the call is inside a fixed
        /// time step. Failures after this point are recorded through Fail.
        /// </summary>
        internal bool TryBegin(PlayerArmourRoute.Command command, out string detail)
        {
            detail = FailureReason ?? "Armour awaits settled source inventory.";
            if (!Current() || !_bridge.IsGameplayActive || _executing || _command != null || Time.inFixedTimeStep)
            {
                return false;
            }
            try
            {
                // Plan, actor, both fingerprints, the exact revision, a strictly newer transaction
                // and an identical before-state must all agree, or the command fails the source.
                if (command.Plan != _bridge.Plan || command.Actor != _bridge.NetworkId ||
                    command.ArmourFingerprint != _baseline.Fingerprint ||
                    command.InventoryFingerprint != _baseline.InventoryFingerprint ||
                    command.Numbers.BeforeRevision != Revision || command.Numbers.Transaction <= LastTransaction ||
                    !PlayerArmourRoute.Command.SameState(command.Numbers.Before, _state))
                {
                    throw new InvalidOperationException("Source armour plan/actor/revision/baseline or exact before-state disagrees.");
                }
                if (!NativeMatches(_state))
                {
                    throw new InvalidOperationException("Retained source armour changed before execution.");
                }
                // A refused reservation is not a failure. _command is assigned only after the
                // reservation has succeeded.
                if (!_inventory.TryReserveArmourSource(this, command))
                {
                    return false;
                }
                _command = command;
                // Yielding the input hold happens outside this method, so state is checked again
                // before any native write.
                if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(_bridge, out detail))
                {
                    throw new InvalidOperationException(
                        "Accepted armour could not yield the source body hold: " + detail);
                }
                if (!Current() || !NativeMatches(_state))
                {
                    throw new InvalidOperationException("Armour changed while yielding the input hold.");
                }
                _attempted = true;
                _executing = true;
                // Working copies advanced change by change. Each step's native check therefore
                // compares against the state left by the earlier steps. Example: change 0 lowers
                // slot 2 to 5 points and change 1 breaks slot 3. Before change 1, slot 2 is
                // expected to hold 5.
                PlayerArmourAuthority.Slot[] slots = _state.CopySlots();
                int orderIndex = _state.NextAvailableOrderIndex;
                for (int changeIndex = 0; changeIndex < command.Numbers.ChangeCount; changeIndex++)
                {
                    PlayerArmourAuthority.SlotChange change = command.Numbers.GetChange(changeIndex);
                    _change = changeIndex;
                    // Builds the intermediate state from the working slots and cursor. Order list
                    // and golden values are carried over unchanged.
                    if (!Current() || !NativeMatches(new PlayerArmourState(slots, _state.CopyOrder(), orderIndex,
                            _state.WearingGoldenClothing, _state.GoldenGeneralMultiplier, _state.GoldenDemonicMultiplier)))
                    {
                        throw new InvalidOperationException("Armour changed between ordered native effects.");
                    }
                    PlayerArmourSystem.ArmourSlotData original = _original.GetRetainedSlotData(change.Before.Index);
                    if (change.Broken)
                    {
                        // Reset so this break must produce exactly one native callback and one
                        // equipment callback.
                        _nativeCallbacks = _equipmentCallbacks = 0;
                        BeginNativeBreak();
                        // TryUnequipSlot with true is the only permitted break path. BeforeBreak
                        // consumes the permit, and AfterBreak sets _breakCompleted only if the
                        // tech update inside it also completed.
                        if (!System.TryUnequipSlot((WearableSlots)change.Before.Index, true) || !_breakCompleted ||
                            _nativeCallbacks != 1 || _equipmentCallbacks != 1 || FailureReason != null)
                        {
                            throw new InvalidOperationException("Native armour break/callback/clothing/tech completion is unconfirmed.");
                        }
                        // Marks the slot so NativeMatches checks its broken piece. The cursor is
                        // set both locally and on the native system to the command's order index.
                        _broken[change.Before.Index] = true;
                        orderIndex = change.OrderIndex;
                        System._nextAvailableArmourSlotIndex = orderIndex;
                    }
                    else
                    {
                        // A non-break change writes the new remaining points straight into the
                        // retained slot data.
                        original.RemainingArmourpoints = change.After.RemainingPoints;
                    }
                    slots[change.Before.Index] = change.After;
                }
                _change = -1;
                // After the last change, the live system must equal the command's After state
                // exactly.
                if (!Current() || !NativeMatches(command.Numbers.After))
                {
                    throw new InvalidOperationException("Native armour slot identities, conditions or cursor did not match the exact command.");
                }
                // Inventory records are applied before _state adopts the After state. Effects now
                // count as applied but not yet confirmed.
                _inventory.ApplyArmourSourceRecords(this, command);
                _state = command.Numbers.After;
                _effectsApplied = true;
                detail = "Native armour executed once; canonical server publication and source snapshot reconciliation remain pending.";
                return true;
            }
            catch (Exception exception)
            {
                // _command is not cleared here, so the failed transaction stays retained and
                // HasPendingCustody stays true.
                Fail(exception.Message); detail = FailureReason; return false;
            }
            finally { _executing = false; _change = -1; _breakPermit = false; }
        }

        /// <summary>
        /// Polled repeatedly for the same command reference. It returns false without failing until
        /// every broken slot's original instance is gone.
        /// </summary>
        internal bool TryConfirmEffects(PlayerArmourRoute.Command command, out string detail)
        {
            detail = FailureReason ?? "Waiting for the native armour instance destruction to finish.";
            if (!Current() || !ReferenceEquals(command, _command) || !_attempted ||
                !_effectsApplied || _executing)
            {
                return false;
            }
            try
            {
                if (!NativeMatches(_state))
                {
                    throw new InvalidOperationException("Native armour changed after the one execution attempt.");
                }
                for (int index = 0; index < command.Numbers.ChangeCount; index++)
                {
                    PlayerArmourAuthority.SlotChange change = command.Numbers.GetChange(index);
                    // Live relies on Unity's destroyed-object check. Destruction is deferred, so
                    // this can stay true for several calls.
                    if (change.Broken && Live(_initialInstances[change.Before.Index] as UnityEngine.Object))
                    {
                        return false;
                    }
                }
                _effectsConfirmed = true;
                detail = "Native condition/break/cursor effects and deferred destruction confirmed; no native work was replayed.";
                return true;
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
                detail = FailureReason;
                return false;
            }
        }

        /// <summary>
        /// Needs confirmed effects. A refusal from inventory completion means waiting, not failure.
        /// </summary>
        internal bool TryComplete(PlayerArmourRoute.Command command, out string detail)
        {
            detail = FailureReason ?? "Waiting for exact server armour publication.";
            if (!Current() || !ReferenceEquals(command, _command) || !_attempted ||
                !_effectsConfirmed || _executing)
            {
                return false;
            }
            try
            {
                if (!NativeMatches(_state))
                {
                    throw new InvalidOperationException("Applied source armour changed while awaiting publication.");
                }
                if (!_inventory.TryCompleteArmourSource(this, command))
                {
                    return false;
                }
                // Example: a command with BeforeRevision 4 leaves Revision at 5, and the next
                // command must quote 5.
                Revision = command.Numbers.BeforeRevision + 1UL;
                LastTransaction = command.Numbers.Transaction;
                _command = null;
                _effectsApplied = _effectsConfirmed = false;
                detail = "Exact source armour transaction settled without replay.";
                return true;
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
                detail = FailureReason;
                return false;
            }
        }

        /// <summary>
        /// Routes an equipment notification to the source on the same bridge that is currently
        /// executing a change. Returns false when no such source exists or the kind is not
        /// ArmourBroken. Otherwise it returns true, and a mismatch fails that source. Only the
        /// first matching source is examined.
        /// </summary>
        internal static bool TryObserveEquipment(PlayerBridge bridge, in PlayerEquipmentChange change)
        {
            for (int ownerIndex = 0; ownerIndex < Owners.Count; ownerIndex++)
            {
                PlayerArmourSource owner = Owners[ownerIndex];
                if (!ReferenceEquals(owner._bridge, bridge) || !owner._executing || owner._change < 0)
                {
                    continue;
                }
                PlayerArmourAuthority.SlotChange expected = owner._command.Numbers.GetChange(owner._change);
                if (change.Kind != PlayerEquipmentKind.ArmourBroken)
                {
                    return false;
                }
                // The counter increments only if every earlier condition holds, so a second
                // matching notification reaches 2 and fails the source.
                bool valid = owner.Current() && expected.Broken && owner._breakEntered && change.IsValid &&
                    change.Value == expected.Before.ItemId && change.ToSlot == expected.Before.Index &&
                    ++owner._equipmentCallbacks == 1;
                if (!valid) owner.Fail("Armour equipment notification differs from the active native break.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handler chained onto OnArmourBroken. Any call outside an owned, entered break fails the
        /// source. The piece must be the exact native object captured in BeginNativeBreak.
        /// Exceptions are caught here and turned into Fail.
        /// </summary>
        private void ObserveNativeBreak(ArmourPiece piece, WearableSlots slot)
        {
            try
            {
                if (!_executing || _command == null || _change < 0 || !_breakEntered ||
                    !Current())
                {
                    throw new InvalidOperationException("An unowned native armour break callback entered the retained source.");
                }
                PlayerArmourAuthority.SlotChange expected = _command.Numbers.GetChange(_change);
                bool valid = expected.Broken && (int)slot == expected.Before.Index && Live(piece) &&
                    piece._itemId == expected.Before.ItemId &&
                    piece.Pointer == _breakPiece.Pointer && ++_nativeCallbacks == 1;
                if (!valid) throw new InvalidOperationException("Native armour break callback identity changed.");
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
            }
        }

        /// <summary>
        /// Takes a fresh capture and compares it with the retained graph and the expected state:
        /// layout, enabled and active flags, cursor, both golden multipliers via SameFloat, and
        /// whether clothing reports item 572 worn against WearingGoldenClothing.
        /// </summary>
        private bool NativeMatches(PlayerArmourState expected)
        {
            if (!StrictCombatArmour.TryCapture(System, out StrictCombatArmour current, out _) ||
                !_original.HasSameLayout(current) || current.IsEnabled != _original.IsEnabled ||
                current.ActiveInHierarchy != _original.ActiveInHierarchy ||
                current.NextAvailableOrderIndex != expected.NextAvailableOrderIndex ||
                !PlayerArmourRoute.Command.SameFloat(current.GoldenGeneralMultiplier, expected.GoldenGeneralMultiplier) ||
                !PlayerArmourRoute.Command.SameFloat(current.GoldenDemonicMultiplier, expected.GoldenDemonicMultiplier) ||
                _clothing.IsWearingItem(572) != expected.WearingGoldenClothing)
            {
                return false;
            }
            for (int index = 0; index < expected.SlotCount; index++)
            {
                // The retained slot data object must be the same native object. Then item id,
                // equipped flag and points must match.
                if (!current.TryGetSlot(index, out StrictCombatArmourSlotSnapshot nativeSlot) ||
                    !Same(_original.GetRetainedSlotData(index), current.GetRetainedSlotData(index)))
                {
                    return false;
                }
                PlayerArmourAuthority.Slot wanted = expected.GetSlot(index);
                if (wanted.ItemId != nativeSlot.ItemId || wanted.IsEquipped != nativeSlot.IsEquipped ||
                    !PlayerArmourRoute.Command.SameFloat(wanted.RemainingPoints, nativeSlot.RemainingPoints))
                {
                    return false;
                }
                // An equipped slot must hold the original piece. A slot this source broke must
                // hold the recorded broken piece.
                if (wanted.IsEquipped
                    ? !_original.HasSamePiece(current, index)
                    : _broken[index] && !_original.HasSameBrokenPiece(current, index))
                {
                    return false;
                }
                // An empty slot this source never touched must have no piece and the same instance
                // as at construction. A slot that started with no instance must still have none.
                if (!wanted.IsEquipped && !_broken[index])
                {
                    PlayerArmourSystem.ArmourSlotData data = _original.GetRetainedSlotData(index);
                    if (data.ArmourPiece != null || (_initialInstances[index] == null
                            ? data.ArmourInstance != null : !Same(_initialInstances[index], data.ArmourInstance)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only the first reason is kept. Every call still notifies inventory enforcement, always
        /// with that first reason.
        /// </summary>
        internal void Fail(string detail)
        {
            if (FailureReason == null) FailureReason = detail;
            _inventory.FailArmourSource(this, FailureReason);
        }

        public void Dispose()
        {
            // The thread check comes before the disposal check, so calls from another thread throw
            // even after disposal.
            if (Environment.CurrentManagedThreadId != _thread)
            {
                throw new InvalidOperationException("Armour source belongs to its game thread.");
            }
            if (IsDisposed) return;
            // A still-retained command is failed before the source is marked disposed.
            if (_command != null) Fail("Armour source retired with an accepted transaction still retained.");
            IsDisposed = true;
            _bridge.Retired -= Dispose;
            Owners.Remove(this);
            if (_observerAdded)
            {
                try
                {
                    Il2CppSystem.Action<ArmourPiece, WearableSlots> current = System.OnArmourBroken;
                    // Delegate.Remove can yield null when this observer was the only handler; the
                    // null-conditional cast passes that through.
                    System.OnArmourBroken = current == null ? null : Il2CppSystem.Delegate.Remove(
                        current, _brokenObserver)?.Cast<Il2CppSystem.Action<ArmourPiece, WearableSlots>>();
                    _observerAdded = false;
                }
                catch (Exception exception)
                {
                    // A removal error is recorded only when no earlier failure exists, and it is
                    // never rethrown.
                    if (FailureReason == null)
                    {
                        FailureReason = "Armour observer retirement is unconfirmed: " + exception.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Identity compared by native pointer. Two nulls, a collected wrapper or a zero pointer
        /// all count as different.
        /// </summary>
        private static bool Same(Il2CppObjectBase left, Il2CppObjectBase right)
        {
            return left != null && right != null && !left.WasCollected && !right.WasCollected &&
                left.Pointer != IntPtr.Zero && left.Pointer == right.Pointer;
        }

        /// <summary>
        /// Also applies Unity's implicit bool, so a destroyed object reads as not live.
        /// </summary>
        private static bool Live(UnityEngine.Object value)
        {
            return value != null && !value.WasCollected && value.Pointer != IntPtr.Zero && value;
        }

        private static bool _installAttempted;
        private static bool _installed;
        /// <summary>
        /// The thread Install ran on. TryPrepare only proceeds on this thread.
        /// </summary>
        private static int _hookThread;
        /// <summary>
        /// Break state shared with the hooks. The permit is armed by BeginNativeBreak and consumed
        /// by BeforeBreak. Entered stays true between BeforeBreak and AfterBreak. The tech flags
        /// track CheckForTechArmour within that break. _breakPiece is the piece the callbacks must
        /// report.
        /// </summary>
        private bool _breakPermit;
        private bool _breakEntered;
        private bool _breakCompleted;
        private bool _techEntered;
        private bool _techCompleted;
        private ArmourPiece _breakPiece;

        /// <summary>
        /// Runs at most once, even after a refusal or a failure. It is skipped unless the support
        /// snapshot is marked safe for patches and the game build is recognized.
        /// </summary>
        internal static void Install(HarmonySupportSnapshot support, Action<string> warning)
        {
            if (_installAttempted) return;
            _installAttempted = true;
            if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized) return;
            HarmonyLib.Harmony harmony = null;
            try
            {
                _hookThread = Environment.CurrentManagedThreadId;
                harmony = new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-player-armour-source");
                Type type = typeof(PlayerArmourSystem);
                // Each Qualify call resolves a method by name, expected address, return type and
                // parameters, then patches it. Any exception unpatches everything patched so far,
                // leaves _installed false and reports a warning.
                Qualify(type, nameof(PlayerArmourSystem.EquipToNextAvailableSlot),
                    52102048, typeof(bool),
                    nameof(BlockBoolean), null, new[] { typeof(ArmourPiece) }, ref harmony);
                Qualify(type, nameof(PlayerArmourSystem.EquipToSlot),
                    52102272, typeof(bool),
                    nameof(BlockBoolean), null, new[] { typeof(int), typeof(WearableSlots) }, ref harmony);
                Qualify(type, nameof(PlayerArmourSystem.EquipToSlot),
                    52102608, typeof(bool),
                    nameof(BlockBoolean), null, new[] { typeof(ArmourPiece), typeof(WearableSlots) }, ref harmony);
                // The only hooked path that may run on an owned system, guarded by BeforeBreak and
                // checked by AfterBreak.
                Qualify(type, nameof(PlayerArmourSystem.TryUnequipSlot),
                    52105328, typeof(bool),
                    nameof(BeforeBreak), nameof(AfterBreak),
                    new[] { typeof(WearableSlots), typeof(bool) }, ref harmony);
                // On an owned system this reports zero remaining damage without running the native
                // calculation.
                Qualify(type, nameof(PlayerArmourSystem.CalculateRemainingDamageAfterArmourHit),
                    52106944, typeof(float),
                    nameof(BlockDamage), null, new[] { typeof(float), typeof(bool) }, ref harmony);
                Qualify(type, nameof(PlayerArmourSystem.WearArmourList),
                    52113088, typeof(void),
                    nameof(BlockMutation), null, new[] { typeof(Il2CppStructArray<int>) }, ref harmony);
                // The explicit interface implementation is addressed by its full generated method
                // name.
                Qualify(type, "Sons_Save_ISaveGameSerializer_Sons_Wearable_Armour_PlayerArmourSystem_PlayerArmourSaveData__OnDeserialize",
                    52117504, typeof(void),
                    nameof(BlockMutation), null,
                    new[] { typeof(PlayerArmourSystem.PlayerArmourSaveData) }, ref harmony);
                Qualify(type, nameof(PlayerArmourSystem.OnClothingEquippedEvent),
                    52100080, typeof(void),
                    nameof(BlockMutation), null, new[] { typeof(int), typeof(global::Sons.Inventory.ItemInstance) }, ref harmony);
                Qualify(type, nameof(PlayerArmourSystem.OnValidate),
                    52100576, typeof(void),
                    nameof(BlockMutation), null, Array.Empty<Type>(), ref harmony);
                // Runs only nested inside an owned break, and AfterTech verifies its result.
                Qualify(type, nameof(PlayerArmourSystem.CheckForTechArmour),
                    52111360, typeof(void),
                    nameof(BeforeTech), nameof(AfterTech), Array.Empty<Type>(), ref harmony);
                // These effect prefixes never skip; they only pass the owner to AfterEffect.
                Qualify(typeof(PlayerClothingSystem), nameof(PlayerClothingSystem.ApplyBlendShapeWeight),
                    52071664, typeof(void),
                    nameof(BeforeBlend), nameof(AfterEffect),
                    new[] { typeof(int), typeof(int), typeof(int), typeof(int) }, ref harmony);
                Qualify(typeof(TechArmourLightController), nameof(TechArmourLightController.EnableLights),
                    52120080, typeof(void),
                    nameof(BeforeLight), nameof(AfterEffect), new[] { typeof(bool) }, ref harmony);
                _installed = true;
            }
            catch (Exception exception)
            {
                try { harmony?.UnpatchSelf(); } catch (Exception) { }
                warning?.Invoke("Ownership-migration armour hooks unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Linear search by native pointer. A null result means the system is unowned, so its hooks
        /// let native code run normally.
        /// </summary>
        private static PlayerArmourSource Find(PlayerArmourSystem system)
        {
            foreach (PlayerArmourSource owner in Owners)
            {
                if (Same(owner.System, system)) return owner;
            }
            return null;
        }

        /// <summary>
        /// Runs the original only for unowned systems. Owned systems are always skipped, and during
        /// execution the source is also failed.
        /// </summary>
        private static bool BlockMutation(PlayerArmourSystem __instance)
        {
            PlayerArmourSource owner = Find(__instance);
            if (owner != null && owner._executing) owner.Fail("A reentrant unowned armour writer entered native break execution.");
            return owner == null;
        }
        /// <summary>
        /// Skips owned equip calls and reports false as their result.
        /// </summary>
        private static bool BlockBoolean(PlayerArmourSystem __instance, ref bool __result)
        {
            if (BlockMutation(__instance)) return true;
            __result = false; return false;
        }
        /// <summary>
        /// Skips the owned damage calculation and reports 0.0f as its result.
        /// </summary>
        private static bool BlockDamage(PlayerArmourSystem __instance, ref float __result)
        {
            if (BlockMutation(__instance)) return true;
            __result = 0.0f; return false;
        }

        /// <summary>
        /// Captures the expected piece from retained slot data, requires it to be live, arms a
        /// single permit and clears the flags left by any earlier break.
        /// </summary>
        private void BeginNativeBreak()
        {
            PlayerArmourAuthority.SlotChange change = _command.Numbers.GetChange(_change);
            PlayerArmourAuthority.Slot before = change.Before;
            _breakPiece = _original.GetRetainedSlotData(before.Index).ArmourPiece;
            if (!Live(_breakPiece)) throw new InvalidOperationException("Original armour definition is unavailable.");
            _breakPermit = true; _breakEntered = _breakCompleted = _techEntered = _techCompleted = false;
        }

        /// <summary>
        /// Owned systems may break only once per permit. Another prefix must not have skipped the
        /// call, a change must be executing, the second argument must be true and the slot must
        /// equal the expected change's slot. The owner is passed to the finalizer through __state.
        /// Any other call is skipped with false, and fails the source if it comes during execution.
        /// </summary>
        private static bool BeforeBreak(PlayerArmourSystem __instance, WearableSlots __0, bool __1, bool __runOriginal, ref bool __result, out PlayerArmourSource __state)
        {
            __state = null;
            PlayerArmourSource owner = Find(__instance); if (owner == null) return true;
            if (__runOriginal && owner.Current() && owner._executing && owner._change >= 0 &&
                owner._breakPermit && !owner._breakEntered && __1 &&
                (int)__0 == owner._command.Numbers.GetChange(owner._change).Before.Index)
            {
                owner._breakPermit = false; owner._breakEntered = true; __state = owner; return true;
            }
            if (owner._executing) owner.Fail("Exact once-only native armour break permit was refused.");
            __result = false; return false;
        }
        /// <summary>
        /// A finalizer, so it runs even when the method throws. It clears entered and marks the
        /// break complete only if the original ran, returned true, threw nothing and finished its
        /// tech update. The exception is returned unchanged, so it still propagates.
        /// </summary>
        private static Exception AfterBreak(PlayerArmourSource __state, bool __runOriginal, bool __result, Exception __exception)
        {
            if (__state == null) return __exception;
            __state._breakEntered = false;
            if (!__runOriginal || !__result || __exception != null || !__state._techCompleted)
                __state.Fail("Native armour break did not complete its clothing/tech tail.");
            else __state._breakCompleted = true;
            return __exception;
        }
        /// <summary>
        /// Allowed once inside an entered break. On an owned system it is skipped otherwise, and
        /// fails the source if execution is running.
        /// </summary>
        private static bool BeforeTech(PlayerArmourSystem __instance, bool __runOriginal, out PlayerArmourSource __state)
        {
            __state = null; PlayerArmourSource owner = Find(__instance); if (owner == null) return true;
            if (__runOriginal && owner.Current() && owner._breakEntered && !owner._techEntered && !owner._techCompleted)
            { owner._techEntered = true; __state = owner; return true; }
            if (owner._executing) owner.Fail("Native tech-armour update was not owned by the exact break.");
            return false;
        }
        private static Exception AfterTech(PlayerArmourSource __state, bool __runOriginal, Exception __exception)
        {
            if (__state == null) return __exception;
            try
            {
                // Recomputes the expected completion: every slot except Jacket and Backpack must
                // hold a live piece with item id 554. Example: one such slot empty after the break
                // means the native flag must read false.
                if (!__runOriginal || __exception != null) throw new InvalidOperationException("Native tech-armour update was interrupted.");
                bool expected = true;
                foreach (PlayerArmourSystem.ArmourSlotData data in __state.System._armourSlotData)
                {
                    switch (data.Slot)
                    {
                        case WearableSlots.Jacket:
                        case WearableSlots.Backpack:
                            break;
                        default:
                            if (!Live(data.ArmourPiece) || data.ArmourPiece._itemId != 554) expected = false;
                            break;
                    }
                }
                if (__state.System._techArmourComplete != expected) throw new InvalidOperationException("Native tech-armour completion readback differs.");
                __state._techCompleted = true;
            }
            catch (Exception exception) { __state.Fail(exception.Message); }
            finally { __state._techEntered = false; }
            return __exception;
        }
        /// <summary>
        /// Records the owner only when an entered break shares this clothing system, so AfterEffect
        /// can check that the blend completed.
        /// </summary>
        private static void BeforeBlend(PlayerClothingSystem __instance, out PlayerArmourSource __state)
        {
            __state = null;
            foreach (PlayerArmourSource owner in Owners)
            {
                if (!owner._breakEntered || !Same(owner._clothing, __instance)) continue;
                __state = owner; return;
            }
        }
        /// <summary>
        /// During a tech update, the light controller must belong to the instance of a remaining
        /// live piece with item id 554. Otherwise the source fails. Only the first owner in a tech
        /// update is checked.
        /// </summary>
        private static void BeforeLight(TechArmourLightController __instance, out PlayerArmourSource __state)
        {
            __state = null;
            foreach (PlayerArmourSource owner in Owners)
            {
                if (!owner._techEntered) continue;
                __state = owner;
                try
                {
                    foreach (PlayerArmourSystem.ArmourSlotData data in owner.System._armourSlotData)
                    {
                        if (Live(data.ArmourPiece) && data.ArmourPiece._itemId == 554 &&
                            Live(data.ArmourInstance) &&
                            Same(data.ArmourInstance.GetComponentInChildren<TechArmourLightController>(), __instance))
                            return;
                    }
                    owner.Fail("Tech-armour light callback does not belong to a remaining exact native piece.");
                }
                catch (Exception exception) { owner.Fail(exception.Message); }
                return;
            }
        }
        /// <summary>
        /// Fails the owner when another patch skipped the effect or the effect threw. Unrelated
        /// calls carry a null state and pass through.
        /// </summary>
        private static Exception AfterEffect(PlayerArmourSource __state, bool __runOriginal, Exception __exception)
        {
            if (__state != null && (!__runOriginal || __exception != null))
                __state.Fail("Native armour clothing/light effect was suppressed or failed; no replay is authorized.");
            return __exception;
        }
        /// <summary>
        /// Harmony runs higher priorities first, so 800 puts these prefixes ahead of
        /// default-priority ones and 0 puts the finalizers after them.
        /// </summary>
        private static void Qualify(Type type, string name, int rva, Type result, string prefix, string finalizer, Type[] args, ref HarmonyLib.Harmony harmony)
        {
            MethodInfo method = PlayerLifecycle.QualifyNative(type, name, rva, false, result, args);
            harmony.Patch(method,
                prefix: new HarmonyLib.HarmonyMethod(typeof(PlayerArmourSource), prefix) { priority = 800 },
                finalizer: finalizer == null ? null : new HarmonyLib.HarmonyMethod(typeof(PlayerArmourSource), finalizer) { priority = 0 });
        }
    }
}
