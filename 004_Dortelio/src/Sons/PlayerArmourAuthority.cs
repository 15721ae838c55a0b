/*
 * Holds server-side armour numbers for one bridged player actor and settles hits against them in
 * step with an inventory authority. A Snapshot captures the paused local source's armour slots,
 * depletion order, cursor and item-572 multipliers into a fixed binary layout with a SHA-256
 * fingerprint, or decodes such bytes after checking they re-encode identically.
 * TryAcceptUnverifiedExisting binds an approved snapshot to a bridge, at most one authority per
 * bridge. Each hit runs TryCalculateArmour, optionally TryReserveArmour, then TrySettleArmour,
 * which commits the inventory first and only then advances state, revision and last transaction.
 * Entry points recheck thread, load count, bridge target and networked equipment, and static
 * helpers compute damage, block, health and stamina numbers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Target-session scoped armour continuity for the currently bridged actor.
/// </summary>
public sealed class PlayerArmourAuthority : IDisposable
{
    /// <summary>
    /// Maps each bridge to the authority accepted for it. Keys are held weakly, so an entry lasts
    /// as long as the bridge object, and TryAcceptUnverifiedExisting refuses any bridge already
    /// present.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerBridge, PlayerArmourAuthority> Owners = new();

    /// <summary>
    /// One armour slot position. Index must equal the slot's position in the array, and Snapshot
    /// validation requires ItemId zero exactly when InventoryKey is zero, so an empty slot carries
    /// no custody key.
    /// </summary>
    public readonly record struct Slot(int Index, ulong InventoryKey, int ItemId, float RemainingPoints)
    {
        /// <summary>
        /// Calculate writes ItemId zero into a slot whose armour breaks, so a broken slot reads as
        /// empty afterwards.
        /// </summary>
        public bool IsEquipped => ItemId != 0;
    }

    /// <summary>
    /// Immutable view of the armour numbers: slot contents, the depletion order as slot indexes,
    /// the cursor and the two multipliers. Both arrays are cloned on the way in, and CopySlots and
    /// CopyOrder clone on the way out, so no caller can change a State that a Calculation or
    /// settlement still refers to by reference.
    /// </summary>
    public sealed class State
    {
        private readonly Slot[] _slots;
        private readonly int[] _order;
        public int SlotCount => _slots.Length;
        public int OrderCount => _order.Length;
        public int NextAvailableOrderIndex { get; }
        public bool WearingGoldenClothing { get; }
        public float GoldenGeneralMultiplier { get; }
        public float GoldenDemonicMultiplier { get; }
        internal State(Slot[] slots, int[] order, int next, bool golden,
                       float general, float demonic)
        {
            _slots = (Slot[])slots.Clone();
            _order = (int[])order.Clone();
            NextAvailableOrderIndex = next;
            WearingGoldenClothing = golden;
            GoldenGeneralMultiplier = general;
            GoldenDemonicMultiplier = demonic;
        }
        /// <summary>
        /// Throws IndexOutOfRangeException outside 0..SlotCount-1; callers bound their loops by
        /// SlotCount.
        /// </summary>
        public Slot GetSlot(int index) => _slots[index];
        public int GetOrderSlot(int index) => _order[index];
        internal Slot[] CopySlots() => (Slot[])_slots.Clone();
        internal int[] CopyOrder() => (int[])_order.Clone();
    }

    // One immutable original armour-array mutation.
    public readonly record struct SlotChange(int OrderIndex, Slot Before, Slot After,
                                             float Absorbed, bool Broken);

    // Pure outcome only.
    internal sealed class Calculation
    {
        /// <summary>
        /// Settle, reserve and match checks compare this by reference, so a calculation produced by
        /// another authority is refused.
        /// </summary>
        internal PlayerArmourAuthority Owner { get; }
        internal ulong Transaction { get; }
        /// <summary>
        /// Revision and Before record the authority's revision and State object at calculation
        /// time; MatchesArmourCalculation and TrySettleArmour require both to still be current, so
        /// any settlement in between makes this calculation stale.
        /// </summary>
        internal ulong BeforeRevision { get; }
        internal ulong BeforeInventoryTransaction { get; }
        internal State Before { get; }
        internal State After { get; }
        internal float IncomingDamage { get; }
        /// <summary>
        /// Damage left after slots absorbed what they could, or after the multiplier when
        /// GoldenApplied; with IgnoreArmour it equals IncomingDamage.
        /// </summary>
        internal float RemainingDamage { get; }
        internal bool GoldenApplied { get; }
        internal bool IgnoreArmour { get; }
        internal bool Demonic { get; }
        /// <summary>
        /// Cloned in the constructor and exposed only by index, so the change list cannot be
        /// altered after creation.
        /// </summary>
        private readonly SlotChange[] _changes;
        internal int ChangeCount => _changes.Length;
        internal SlotChange GetChange(int index) => _changes[index];
        internal Calculation(PlayerArmourAuthority owner, ulong transaction, ulong revision,
                             ulong inventoryTransaction, State before, State after,
                             float incoming, float remaining, bool golden,
                             SlotChange[] changes, bool ignoreArmour, bool demonic)
        {
            Owner = owner;
            Transaction = transaction;
            BeforeRevision = revision;
            BeforeInventoryTransaction = inventoryTransaction;
            Before = before;
            After = after;
            IncomingDamage = incoming;
            RemainingDamage = remaining;
            GoldenApplied = golden;
            _changes = (SlotChange[])changes.Clone();
            IgnoreArmour = ignoreArmour;
            Demonic = demonic;
        }
    }

    /// <summary>
    /// Receipt for a committed calculation. Revision is one above the calculation's BeforeRevision,
    /// and the authority keeps the latest receipt so that settling the same calculation again
    /// returns it instead of applying it twice.
    /// </summary>
    internal sealed class ArmourSettlement
    {
        internal Calculation Calculation { get; }
        internal ulong Revision { get; }
        /// <summary>
        /// Reports the calculation's own transaction number, not the inventory transaction read
        /// before calculating.
        /// </summary>
        internal ulong InventoryTransaction => Calculation.Transaction;
        internal ArmourSettlement(Calculation calculation, ulong revision)
        {
            Calculation = calculation;
            Revision = revision;
        }
    }

    /// <summary>
    /// Serialisable armour observation tied to one migration plan and one inventory fingerprint. A
    /// snapshot built by TryCaptureSource also keeps the live objects it read, which
    /// TryRetainSourceGraph and TryValidateSource need; a snapshot decoded from bytes keeps none,
    /// so those two return false for it.
    /// </summary>
    public sealed class Snapshot
    {
        private const uint Magic = 827150913u;
        /// <summary>
        /// Header in reader order: 4 magic, 16 plan id, 8 and 8 for the two 64-bit plan fields, 4
        /// and 4 for the two int fields, 16 contract id, 4 contract version, 32 fingerprint bytes,
        /// four 4-byte counts or flags and two 4-byte floats, totalling 120.
        /// </summary>
        private const int HeaderBytes = 120;
        private const int MaximumSlots = 12;
        /// <summary>
        /// Header plus twelve 4-byte order entries and twelve 20-byte slots: 120 + 48 + 240 = 408,
        /// the largest layout Validate allows.
        /// </summary>
        public const int MaximumBytes = 408;

        /// <summary>
        /// Creating thread and load count; the source-graph methods refuse to reuse retained
        /// objects on another thread or after the load count moves.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
        private readonly byte[] _bytes;
        private readonly Dortelio.Sons.Combat.StrictCombatArmour _native;
        private readonly PlayerStats _sourceStats;
        private readonly global::Sons.Wearable.Clothing.PlayerClothingSystem _sourceClothing;

        public BoltMigrationPlan Plan { get; }
        public State Armour { get; }
        public string InventoryFingerprint { get; }
        public string Fingerprint { get; }

        private Snapshot(BoltMigrationPlan plan, State armour, string inventoryFingerprint,
                         Dortelio.Sons.Combat.StrictCombatArmour native = null,
                         PlayerStats stats = null,
                         global::Sons.Wearable.Clothing.PlayerClothingSystem clothing = null)
        {
            Plan = plan;
            Armour = armour;
            InventoryFingerprint = inventoryFingerprint;
            _native = native;
            _sourceStats = stats;
            _sourceClothing = clothing;
            // Validate runs before encoding, so bad counts or slots throw
            // InvalidOperationException and no snapshot exists; both factory methods catch it.
            Validate();
            using (var stream = new MemoryStream(MaximumBytes))
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
                {
                    writer.Write(Magic);
                    writer.Write(plan.Id.ToByteArray());
                    writer.Write(plan.Generation);
                    writer.Write(plan.OldNetworkId);
                    writer.Write(plan.PrefabId);
                    writer.Write(plan.StateTypeId);
                    writer.Write(plan.ContractId.ToByteArray());
                    writer.Write(plan.ContractVersion);
                    // The fingerprint is stored as its 32 raw bytes; Validate already required 64
                    // hex characters decoding to 32 bytes.
                    writer.Write(Convert.FromHexString(inventoryFingerprint));
                    writer.Write(armour.SlotCount);
                    writer.Write(armour.OrderCount);
                    writer.Write(armour.NextAvailableOrderIndex);
                    // Written as an int 0 or 1; the reader accepts only those two values.
                    writer.Write(armour.WearingGoldenClothing ? 1 : 0);
                    writer.Write(armour.GoldenGeneralMultiplier);
                    writer.Write(armour.GoldenDemonicMultiplier);
                    // Order entries precede slots and each slot takes 4+8+4+4 = 20 bytes, so the
                    // length is 120 + 4 × order + 20 × slots, the exact size the reader checks.
                    for (int i = 0; i < armour.OrderCount; i++) writer.Write(armour.GetOrderSlot(i));
                    for (int i = 0; i < armour.SlotCount; i++)
                    {
                        var slot = armour.GetSlot(i);
                        writer.Write(slot.Index); writer.Write(slot.InventoryKey);
                        writer.Write(slot.ItemId); writer.Write(slot.RemainingPoints);
                    }
                }
                _bytes = stream.ToArray();
                // Uppercase hex SHA-256 of the encoded bytes, 64 characters, so two snapshots
                // share a fingerprint only when every encoded field matches.
                Fingerprint = Convert.ToHexString(SHA256.HashData(_bytes));
            }
        }

        /// <summary>
        /// Returns a copy so callers cannot change the bytes behind Fingerprint.
        /// </summary>
        public byte[] Export() => (byte[])_bytes.Clone();

        /// <summary>
        /// Hands back the retained armour capture only when this snapshot came from
        /// TryCaptureSource on this thread and load, the stats, armour system and clothing are
        /// still the same live instances, the inventory baseline still matches, and a fresh capture
        /// still matches the retained one; otherwise native stays null.
        /// </summary>
        internal bool TryRetainSourceGraph(PlayerStats stats,
            PlayerInventoryBaseline inventory,
            out Dortelio.Sons.Combat.StrictCombatArmour native)
        {
            native = null;
            if (_native is null || Environment.CurrentManagedThreadId != _thread ||
                _load != SaveLifecycle.State.BeforeLoadCount ||
                !Same(stats, _sourceStats) || !Same(stats._armourSystem, _native.System) ||
                !Same(_sourceClothing, TheForest.Utils.LocalPlayer.ClothingSystem) ||
                !Same(_native.System._clothingSystem, _sourceClothing) ||
                !MatchesInventory(inventory) ||
                !Dortelio.Sons.Combat.StrictCombatArmour.TryCapture(
                    _native.System, out var current, out _) ||
                !_native.Matches(current)) return false;
            native = _native;
            return true;
        }

        // Supplier-scoped observation path only. Missing bytes are not empty armour.
        public static bool TryReadObservation(
            BoltMigrationPlan expectedPlan,
            PlayerInventoryBaseline inventory,
            byte[] bytes,
            out Snapshot snapshot,
            out string detail)
        {
            // Decoding starts only when the plan is valid, the baseline belongs to it and the
            // length lies in 120..408; every later failure throws and becomes false, with the
            // exception message in detail.
            snapshot = null;
            detail = "A complete armour observation and its exact inventory baseline are required.";
            if (!expectedPlan.IsValid || inventory?.Plan != expectedPlan || bytes is null ||
                bytes.Length < HeaderBytes || bytes.Length > MaximumBytes) return false;
            try
            {
                // Reads from a private copy so the caller's array cannot change mid-decode; a
                // short read throws EndOfStreamException and lands in the catch.
                using var stream = new MemoryStream((byte[])bytes.Clone(), false);
                using var reader = new BinaryReader(stream);
                Require(reader.ReadUInt32() == Magic, "Unknown armour observation format.");
                // Fields are read in the order the constructor writes them, and the decoded plan
                // must equal expectedPlan.
                var plan = new BoltMigrationPlan(new Guid(reader.ReadBytes(16)), reader.ReadUInt64(),
                    reader.ReadUInt64(), reader.ReadInt32(), reader.ReadInt32(),
                    new Guid(reader.ReadBytes(16)), reader.ReadUInt32());
                Require(plan == expectedPlan, "Armour migration identity does not match.");
                string captured = Convert.ToHexString(reader.ReadBytes(32));
                int slots = reader.ReadInt32(), orderCount = reader.ReadInt32(),
                    next = reader.ReadInt32(), golden = reader.ReadInt32();
                float general = reader.ReadSingle(), demonic = reader.ReadSingle();
                // Counts are capped at twelve and the total length must match exactly; one order
                // entry and two slots need 120 + 4 + 40 = 164 bytes.
                Require(slots is >= 0 and <= MaximumSlots && orderCount is >= 0 and <= MaximumSlots &&
                    (golden == 0 || golden == 1) &&
                    bytes.Length == HeaderBytes + orderCount * 4 + slots * 20,
                    "Invalid armour observation layout.");
                var order = new int[orderCount];
                for (int i = 0; i < order.Length; i++) order[i] = reader.ReadInt32();
                var values = new Slot[slots];
                for (int i = 0; i < values.Length; i++)
                    values[i] = new Slot(reader.ReadInt32(), reader.ReadUInt64(),
                        reader.ReadInt32(), reader.ReadSingle());
                // Building the candidate runs Validate, so slot indexes, key rules and order
                // entries are checked by the constructor.
                var candidate = new Snapshot(plan, new State(values, order, next, golden != 0,
                    general, demonic), captured);
                // Re-encoding the candidate and comparing byte for byte refuses any input whose
                // re-encoding differs, and the inventory check ties the slots to that baseline's
                // keys and conditions.
                Require(candidate.MatchesInventory(inventory) &&
                    candidate._bytes.AsSpan().SequenceEqual(bytes),
                    "Armour and inventory observations disagree or encoding is noncanonical.");
                snapshot = candidate;
                detail = "Armour observation decoded; no custody, native owner or combat readiness was accepted.";
                return true;
            }
            catch (Exception e) { detail = "Armour observation refused: " + e.Message; return false; }
        }

        /// <summary>
        /// Captures armour from the paused local source player within one frame: it checks the
        /// source, validates the inventory baseline, captures the live armour component, copies
        /// order and slots, binds each worn slot to its one inventory entry, then captures again
        /// and requires that nothing changed.
        /// </summary>
        public static bool TryCaptureSource(
            BoltMigrationPlan plan,
            PlayerLifecycle lifecycle,
            PlayerStats stats,
            PlayerInventoryBaseline inventory,
            out Snapshot snapshot,
            out string detail)
        {
            snapshot = null;
            detail = "The exact paused local source, live armour graph and current inventory baseline are required.";
            // Refuses before any capture unless the plan is valid, the baseline belongs to it and
            // the lifecycle reports paused; a null lifecycle also refuses.
            if (!GameBuild.IsRecognized || !PlayerRoles.IsAvailable || !plan.IsValid ||
                inventory is null || inventory.Plan != plan ||
                lifecycle?.IsPaused is not true) return false;
            try
            {
                // Recorded so the final recheck can require the whole capture to finish on the
                // same frame.
                int startFrame = Time.frameCount;
                // When SourceCurrent fails, the thrown text is the default message still held in
                // detail.
                Require(SourceCurrent(plan, lifecycle, stats), detail);
                Require(inventory.TryValidateLocal(out detail), detail);
                var armour = stats._armourSystem;
                var clothing = armour._clothingSystem;
                Require(Alive(clothing) && Same(clothing, TheForest.Utils.LocalPlayer.ClothingSystem) &&
                    clothing.transform.IsChildOf(lifecycle.Root.transform),
                    "Source armour clothing owner is unavailable.");
                Require(Dortelio.Sons.Combat.StrictCombatArmour.TryCapture(
                    armour, out var native, out var nativeStatus),
                    "Retained native armour capture refused: " + nativeStatus + ".");
                // Item 572 presence sets WearingGoldenClothing; it is checked again at the end and
                // against the baseline's clothing list in MatchesInventory.
                bool wearingGoldenClothing = clothing.IsWearingItem(572);

                var slots = new Slot[native.SlotCount];
                var order = new int[native.OrderCount];
                for (int i = 0; i < order.Length; i++)
                {
                    Require(native.TryGetOrderSlot(i, out int orderSlot),
                        "Configured armour order unavailable.");
                    order[i] = orderSlot;
                }
                for (int i = 0; i < slots.Length; i++)
                {
                    Require(native.TryGetSlot(i, out var value), "Native armour slot unavailable.");
                    // Stays zero for an empty slot, which Validate requires.
                    ulong key = 0;
                    if (value.IsEquipped)
                    {
                        // Exactly one entry may name slot i: key == 0 fails on a second match, and
                        // that entry must have the same item id, bit-identical armour points and
                        // be definition-only.
                        foreach (var entry in inventory.Entries)
                            if (entry.ArmourSlot == i)
                            {
                                Require(key == 0 && entry.ItemId == value.ItemId &&
                                    SameFloat(entry.ArmourPoints, value.RemainingPoints) &&
                                    entry.DefinitionOnly,
                                    "Worn armour definition or condition disagrees with inventory.");
                                key = entry.Key;
                            }
                        // An equipped slot with no matching inventory entry throws here.
                        Require(key != 0, "Worn armour lacks its inventory custody key.");
                    }
                    slots[i] = new Slot(i, key, value.ItemId, value.RemainingPoints);
                }
                // The retained capture, stats and clothing passed here make this snapshot usable
                // by TryRetainSourceGraph and TryValidateSource.
                var candidate = new Snapshot(plan, new State(slots, order, native.NextAvailableOrderIndex,
                    wearingGoldenClothing, native.GoldenGeneralMultiplier,
                    native.GoldenDemonicMultiplier), inventory.Fingerprint, native, stats, clothing);
                // Cross-checks the assembled numbers against the whole baseline, which also
                // catches baseline entries naming slots that are empty here.
                Require(candidate.MatchesInventory(inventory),
                    "Source armour and clothing differ from the inventory baseline.");
                // Prove the condition copy matches the retained live component immediately.
                Require(Dortelio.Sons.Combat.StrictCombatArmour.TryCapture(
                        armour, out var recheck, out var recheckStatus) &&
                        native.Matches(recheck) && Same(stats._armourSystem, armour) &&
                        Same(armour._clothingSystem, clothing) &&
                        Same(TheForest.Utils.LocalPlayer.ClothingSystem, clothing) &&
                        clothing.IsWearingItem(572) == wearingGoldenClothing &&
                        SourceCurrent(plan, lifecycle, stats) && inventory.TryValidateLocal(out detail) &&
                        startFrame == Time.frameCount,
                        "Source armour identity or condition changed during capture.");
                snapshot = candidate;
                detail = "Owner-qualified slot order, worn conditions, cursor and golden configuration captured; approval is still required.";
                return true;
            }
            catch (Exception e) { detail = "Armour capture refused: " + e.Message; return false; }
        }

        /// <summary>
        /// Recaptures through TryCaptureSource with the originally captured stats object and
        /// succeeds only when the new fingerprint, native capture, stats and clothing all equal
        /// this snapshot's; decoded snapshots and other threads or loads refuse at once.
        /// </summary>
        public bool TryValidateSource(
            PlayerLifecycle lifecycle,
            PlayerInventoryBaseline inventory,
            out string detail)
        {
            detail = "Only the original same-world source capture can validate retained native identities.";
            if (_native is null || Environment.CurrentManagedThreadId != _thread ||
                _load != SaveLifecycle.State.BeforeLoadCount) return false;
            if (!TryCaptureSource(Plan, lifecycle, _sourceStats, inventory,
                    out var current, out detail)) return false;
            if (Fingerprint == current.Fingerprint && _native.Matches(current._native) &&
                Same(_sourceStats, current._sourceStats) &&
                Same(_sourceClothing, current._sourceClothing)) return true;
            detail = "Armour source changed; this observation cannot authorize retirement.";
            return false;
        }

        /// <summary>
        /// Three passes against one baseline: its per-slot armour ids must equal the slot item ids,
        /// with zero beyond SlotCount; every equipped slot must lie inside that array; and every
        /// entry bound to a slot must be definition-only, quantity one, and match the slot's key,
        /// id and exact points.
        /// </summary>
        internal bool MatchesInventory(PlayerInventoryBaseline inventory)
        {
            if (inventory?.Plan != Plan || inventory.Fingerprint != InventoryFingerprint ||
                Armour.WearingGoldenClothing !=
                (Array.IndexOf(inventory.Clothing, 572) >= 0)) return false;
            for (int i = 0; i < inventory.Armour.Length; i++)
                if (inventory.Armour[i] != (i < Armour.SlotCount ? Armour.GetSlot(i).ItemId : 0))
                    return false;
            // Equal counts with every bound entry matching a slot key give a one-to-one binding;
            // two entries naming the same equipped slot make bound 2 against occupied 1 and fail.
            int occupied = 0, bound = 0;
            for (int i = 0; i < Armour.SlotCount; i++)
                if (Armour.GetSlot(i).IsEquipped)
                {
                    if (i >= inventory.Armour.Length) return false;
                    occupied++;
                }
            foreach (var entry in inventory.Entries)
                if (entry.ArmourSlot >= 0)
                {
                    if (entry.ArmourSlot >= Armour.SlotCount || !entry.DefinitionOnly ||
                        entry.Quantity != 1) return false;
                    var slot = Armour.GetSlot(entry.ArmourSlot);
                    if (slot.InventoryKey != entry.Key || slot.ItemId != entry.ItemId ||
                        !SameFloat(slot.RemainingPoints, entry.ArmourPoints)) return false;
                    bound++;
                }
            return occupied == bound;
        }

        /// <summary>
        /// Enforces the invariants every snapshot carries: a valid plan, a 32-byte fingerprint, at
        /// most twelve slots and order entries, finite multipliers, slots whose Index equals their
        /// position with id zero exactly when key zero, unique non-zero keys, and unique in-range
        /// order entries, non-empty whenever a slot is equipped.
        /// </summary>
        private void Validate()
        {
            Require(Plan.IsValid && InventoryFingerprint?.Length == 64 &&
                Convert.FromHexString(InventoryFingerprint).Length == 32,
                "Invalid armour baseline identity.");
            Require(Armour is not null && Armour.SlotCount <= MaximumSlots &&
                Armour.OrderCount <= MaximumSlots && float.IsFinite(Armour.GoldenGeneralMultiplier) &&
                float.IsFinite(Armour.GoldenDemonicMultiplier),
                "Invalid native armour configuration.");
            bool anyEquipped = false;
            for (int i = 0; i < Armour.SlotCount; i++)
            {
                var slot = Armour.GetSlot(i);
                Require(slot.Index == i && slot.ItemId >= 0 &&
                    (slot.ItemId == 0) == (slot.InventoryKey == 0) &&
                    float.IsFinite(slot.RemainingPoints), "Invalid armour slot observation.");
                anyEquipped |= slot.IsEquipped;
                // Compares each key with all earlier ones; empty slots, whose key is zero, are
                // exempt.
                for (int j = 0; j < i; j++)
                    Require(slot.InventoryKey == 0 ||
                        slot.InventoryKey != Armour.GetSlot(j).InventoryKey,
                        "Repeated armour custody key.");
            }
            // Calculate depletes slots only through the order, so occupied armour needs at least
            // one order entry.
            Require(!anyEquipped || Armour.OrderCount != 0, "Occupied armour has no native depletion order.");
            for (int i = 0; i < Armour.OrderCount; i++)
            {
                int slot = Armour.GetOrderSlot(i);
                Require(slot >= 0 && slot < Armour.SlotCount,
                    "Armour order references an absent slot.");
                for (int j = 0; j < i; j++)
                    Require(slot != Armour.GetOrderSlot(j), "Repeated configured armour order slot.");
            }
        }

        /// <summary>
        /// True when the lifecycle is paused for the plan's old network id, its root and original
        /// entity are alive, attached and owned, that entity and the stats object are the local
        /// player's, and both stats and its armour system sit under the lifecycle root.
        /// </summary>
        private static bool SourceCurrent(BoltMigrationPlan plan, PlayerLifecycle lifecycle,
            PlayerStats stats) => lifecycle.IsPaused &&
            lifecycle.OriginalNetworkId == plan.OldNetworkId && Alive(lifecycle.Root) &&
            Alive(lifecycle.OriginalEntity) && lifecycle.OriginalEntity.isAttached &&
            lifecycle.OriginalEntity.isOwner && Same(lifecycle.OriginalEntity,
                TheForest.Utils.LocalPlayer.Entity) && Alive(stats) &&
            Same(stats, TheForest.Utils.LocalPlayer.Stats) &&
            stats.transform.IsChildOf(lifecycle.Root.transform) && Alive(stats._armourSystem) &&
            stats._armourSystem.transform.IsChildOf(lifecycle.Root.transform);
        /// <summary>
        /// Present, not collected by the interop layer, non-zero pointer, and passing Unity's
        /// implicit bool check, which is false for destroyed objects.
        /// </summary>
        private static bool Alive(UnityEngine.Object value) =>
            value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero && value;
        /// <summary>
        /// Throws so the factory try blocks turn the message into detail.
        /// </summary>
        private static void Require(bool condition, string detail)
        {
            if (!condition) throw new InvalidOperationException(detail);
        }
    }

    internal readonly record struct HealthNumbers(float Current, float Target);
    internal readonly record struct BlockStaminaNumbers(float Stamina, float ActionTime);

    /// <summary>
    /// Current and TrySettleArmour refuse on any other thread or after the load count changes.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
    private readonly PlayerBridge _bridge;
    private readonly PlayerInventoryAuthority _inventory;
    /// <summary>
    /// Captured at acceptance; Current requires the bridge to still report this target with this
    /// same attachment.
    /// </summary>
    private readonly BoltEntity _target;
    private readonly Bolt.Entity _attachment;
    /// <summary>
    /// Replaced only by a successful settlement with the calculation's After; calculations compare
    /// against it by reference.
    /// </summary>
    private State _state;
    /// <summary>
    /// Non-null only while TrySettleArmour waits on the inventory commit; reads, new calculations,
    /// reservations and other settlements refuse in that window, and IsSettlingArmour lets the
    /// inventory recognise the calculation it is committing.
    /// </summary>
    private Calculation _settlingCalculation;
    /// <summary>
    /// Set by the bridge's Retired event; once true, Current stays false.
    /// </summary>
    private bool _retired;

    public BoltMigrationPlan Plan => _bridge.Plan;
    public ulong ActorNetworkId => _bridge.NetworkId;
    public string AcceptedBaselineFingerprint { get; }
    public string AcceptedInventoryFingerprint { get; }
    public string AcceptanceReason { get; }
    /// <summary>
    /// Starts at zero and rises by one per settlement; at ulong.MaxValue further calculation and
    /// settlement are refused, so it cannot wrap.
    /// </summary>
    public ulong Revision { get; private set; }
    /// <summary>
    /// New calculations must exceed this, so settled transaction numbers strictly increase.
    /// </summary>
    public ulong LastTransaction { get; private set; }
    public bool IsDisposed { get; private set; }
    internal ArmourSettlement LastSettlement { get; private set; }
    internal bool MatchesPreparedRoute(PlayerBridge bridge, PlayerInventoryAuthority inventory) =>
        ReferenceEquals(bridge, _bridge) && ReferenceEquals(inventory, _inventory) && Current();

    /// <summary>
    /// Performs no checks itself; TryAcceptUnverifiedExisting checks before and after calling it.
    /// </summary>
    private PlayerArmourAuthority(PlayerBridge bridge, PlayerInventoryAuthority inventory,
        BoltEntity target, Snapshot snapshot, string reason)
    {
        _bridge = bridge;
        _inventory = inventory;
        _target = target;
        _attachment = target._entity;
        _state = snapshot.Armour;
        AcceptedBaselineFingerprint = snapshot.Fingerprint;
        AcceptedInventoryFingerprint = snapshot.InventoryFingerprint;
        AcceptanceReason = reason;
    }

    /// <summary>
    /// Binds an approved snapshot to a server bridge while IsGameplayActive is false. The snapshot
    /// fingerprint must equal approvedFingerprint and the snapshot must match the baseline the
    /// inventory authority accepted; the reason must be non-blank and at most 512 characters. The
    /// new authority must already be current and match the networked equipment before it is
    /// registered.
    /// </summary>
    public static bool TryAcceptUnverifiedExisting(
        PlayerBridge bridge,
        PlayerInventoryAuthority inventory,
        PlayerInventoryBaseline inventoryBaseline,
        Snapshot snapshot,
        string approvedFingerprint,
        string operatorReason,
        out PlayerArmourAuthority owner,
        out string detail)
    {
        owner = null;
        detail = "The exact server bridge, accepted inventory and independently approved armour observation are required.";
        if (!GameBuild.IsRecognized || !PlayerRoles.IsAvailable || bridge?.IsServer is not true ||
            bridge.IsDisposed || bridge.IsGameplayActive || inventory is null ||
            inventory.IsDisposed || inventory.IsFaulted || !inventory.HasAcceptedBaseline ||
            !inventory.MatchesArmourBridge(bridge) || snapshot is null ||
            snapshot.Plan != bridge.Plan || inventoryBaseline?.Plan != bridge.Plan ||
            inventory.AcceptedBaselineFingerprint != inventoryBaseline.Fingerprint ||
            !snapshot.MatchesInventory(inventoryBaseline) ||
            snapshot.Fingerprint != approvedFingerprint ||
            string.IsNullOrWhiteSpace(operatorReason) || operatorReason.Length > 512 ||
            Owners.TryGetValue(bridge, out _)) return false;
        try
        {
            if (!bridge.TryReadCurrentTarget(out var target)) return false;
            var candidate = new PlayerArmourAuthority(
                bridge, inventory, target, snapshot, operatorReason);
            // Checked before registration, so a refused candidate leaves no table entry or event
            // subscription.
            if (!candidate.Current() || !candidate.EquipmentMatches()) return false;
            // The earlier TryGetValue check keeps Add from meeting a duplicate key, which would
            // throw.
            Owners.Add(bridge, candidate);
            bridge.Retired += candidate.Retire;
            owner = candidate;
            detail = "Approved armour numbers accepted for this actor; source fencing and combat/equipment integration remain separate.";
            return true;
        }
        catch (Exception e)
        {
            detail = "Armour acceptance refused: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the current State only to the owning bridge, outside a settlement, while current and
    /// matching the networked equipment.
    /// </summary>
    public bool TryRead(PlayerBridge bridge, out State state)
    {
        state = null;
        if (_settlingCalculation is not null || !ReferenceEquals(bridge, _bridge) ||
            !Current() || !EquipmentMatches()) return false;
        state = _state;
        return true;
    }

    /// <summary>
    /// Produces a calculation without changing anything. The transaction must be non-zero and above
    /// both LastTransaction and the inventory's armour transaction; demonic applies when the flag
    /// is set or the impact type is DemonicAttack.
    /// </summary>
    internal bool TryCalculateArmour(ulong transaction, float damage, bool ignoreArmour,
        ImpactType impactType, bool isDemonic, out Calculation calculation)
    {
        calculation = null;
        if (_settlingCalculation is not null || !Current() || !_bridge.IsGameplayActive ||
            !EquipmentMatches() || !_inventory.TryReadArmourTransaction(_bridge, out ulong inventoryTransaction) ||
            transaction == 0 || transaction <= LastTransaction ||
            transaction <= inventoryTransaction || Revision == ulong.MaxValue)
            return false;
        calculation = Calculate(this, transaction, Revision, inventoryTransaction, _state,
            damage, ignoreArmour, isDemonic || impactType == ImpactType.DemonicAttack);
        return true;
    }

    /// <summary>
    /// Forwards to the inventory only while the calculation is still current for this authority;
    /// outcome and detail come from the inventory.
    /// </summary>
    internal bool TryReserveArmour(Calculation calculation, out string detail)
    {
        detail = "The exact current armour calculation is required for inventory reservation.";
        if (_settlingCalculation is not null ||
            !MatchesArmourCalculation(_inventory, _bridge, calculation) || !EquipmentMatches())
            return false;
        return _inventory.TryReserveArmour(calculation, out detail);
    }

    internal bool TrySettleArmour(Calculation calculation, out ArmourSettlement settlement)
        => TrySettleArmour(calculation, out settlement, out _);

    /// <summary>
    /// Commits a calculation at most once. The inventory commits first, and only after it succeeds
    /// do state, revision, transaction and receipt move, so a failed commit leaves this authority
    /// as it was.
    /// </summary>
    internal bool TrySettleArmour(Calculation calculation, out ArmourSettlement settlement,
        out string detail)
    {
        settlement = null;
        detail = "An exact current armour calculation and idle canonical inventory are required.";
        if (Environment.CurrentManagedThreadId != _thread || _settlingCalculation is not null ||
            calculation is null || !ReferenceEquals(calculation.Owner, this) || !Current() ||
            !_bridge.IsGameplayActive) return false;
        // Checked before staleness: once settled, the calculation's BeforeRevision is one behind,
        // so a retry would otherwise be refused rather than answered.
        if (ReferenceEquals(LastSettlement?.Calculation, calculation))
        {
            settlement = LastSettlement;
            detail = "The existing server armour/inventory receipt was returned; no effects were replayed.";
            return true;
        }
        if (calculation.BeforeRevision != Revision || !ReferenceEquals(calculation.Before, _state) ||
            calculation.Transaction <= LastTransaction ||
            Revision == ulong.MaxValue || !EquipmentMatches()) return false;
        // Revision is fixed before committing: revision 4 gives a receipt with 5.
        var candidate = new ArmourSettlement(calculation, Revision + 1);
        _settlingCalculation = calculation;
        // The finally clears the settling mark on success, refusal or exception, so a failed
        // commit does not lock the authority.
        try
        {
            if (!_inventory.TryCommitArmour(calculation, out detail)) return false;
            _state = calculation.After;
            Revision = candidate.Revision;
            LastTransaction = calculation.Transaction;
            LastSettlement = settlement = candidate;
            return true;
        }
        finally { _settlingCalculation = null; }
    }

    /// <summary>
    /// Lets the inventory confirm during its commit that the calculation it holds is the one being
    /// settled here.
    /// </summary>
    internal bool IsSettlingArmour(PlayerInventoryAuthority inventory,
        PlayerBridge bridge, Calculation calculation)
        => calculation is not null && ReferenceEquals(calculation, _settlingCalculation) &&
           MatchesArmourCalculation(inventory, bridge, calculation);

    /// <summary>
    /// Staleness test used by reservation: same owner, inventory and bridge, gameplay active,
    /// Before still the current revision and State object, and a transaction above LastTransaction.
    /// </summary>
    internal bool MatchesArmourCalculation(PlayerInventoryAuthority inventory,
        PlayerBridge bridge, Calculation calculation)
        => calculation is not null && ReferenceEquals(calculation.Owner, this) &&
           IsCurrentArmourOwner(inventory, bridge) &&
           calculation.BeforeRevision == Revision &&
           ReferenceEquals(calculation.Before, _state) && calculation.Transaction > LastTransaction &&
           Revision != ulong.MaxValue;

    internal bool IsCurrentArmourOwner(PlayerInventoryAuthority inventory, PlayerBridge bridge)
        => ReferenceEquals(inventory, _inventory) && ReferenceEquals(bridge, _bridge) &&
           Current() && _bridge.IsGameplayActive;

    /// <summary>
    /// Cheap checks come first: thread, disposal, retirement, load count, server bridge and current
    /// peer, and inventory health with the same accepted fingerprint. Then the bridge must report
    /// the target captured at acceptance, still attached, with the same owned attachment whose
    /// network id equals the bridge's. Any exception from the interop objects counts as not
    /// current.
    /// </summary>
    private bool Current()
    {
        if (Environment.CurrentManagedThreadId != _thread || IsDisposed || _retired ||
            _load != SaveLifecycle.State.BeforeLoadCount || _bridge.IsDisposed ||
            !_bridge.IsServer || !_bridge.Peer.IsCurrent || _inventory.IsDisposed ||
            _inventory.IsFaulted || _inventory.AcceptedBaselineFingerprint !=
            AcceptedInventoryFingerprint) return false;
        try
        {
            return _bridge.TryReadCurrentTarget(out var current) && Same(current, _target) &&
                _target && _target.isAttached && Same(_target._entity, _attachment) &&
                _attachment.IsOwner && Same(_attachment.UnityObject, _target) &&
                _attachment.NetworkId.PackedValue == ActorNetworkId;
        }
        catch (System.Exception) { return false; }
    }

    /// <summary>
    /// Networked armour and clothing arrays must each hold 1..32 ids; each armour id must equal the
    /// slot's item id, or zero past SlotCount. Each equipped slot's inventory item must be
    /// unconsumed, quantity one, in that armour slot, not held, not worn as clothing, without a
    /// native instance and with bit-identical points.
    /// </summary>
    private bool EquipmentMatches()
    {
        try
        {
            var state = _target.GetState<IPlayerState>();
            var slots = state?.PlayerArmourIds;
            var clothing = state?.PlayerClothingIds;
            if (state is null || state.WasCollected || slots is null ||
                slots.WasCollected || clothing is null || clothing.WasCollected)
                return false;
            int capacity = slots.Length;
            if (capacity is < 1 or > 32 || clothing.Length is < 1 or > 32) return false;
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != (i < _state.SlotCount ? _state.GetSlot(i).ItemId : 0))
                    return false;
            for (int i = 0; i < _state.SlotCount; i++)
            {
                var slot = _state.GetSlot(i);
                if (!slot.IsEquipped) continue;
                if (i >= slots.Length || !_inventory.TryReadItem(slot.InventoryKey,
                        out var item) || item.Consumed || item.ItemId != slot.ItemId ||
                    item.ArmourSlot != i || item.Quantity != 1 ||
                    item.HasNativeInstance || item.HeldSlot >= 0 || item.ClothingEquipped ||
                    !SameFloat(item.ArmourPoints, slot.RemainingPoints)) return false;
            }
            // Items broken by the last settlement must now be consumed, quantity zero and out of
            // any armour slot.
            var settlement = LastSettlement?.Calculation;
            for (int i = 0; settlement is not null && i < settlement.ChangeCount; i++)
            {
                var change = settlement.GetChange(i);
                if (change.Broken &&
                    (!_inventory.TryReadItem(change.Before.InventoryKey, out var broken) ||
                     broken.ItemId != change.Before.ItemId || !broken.Consumed ||
                     broken.Quantity != 0 || broken.ArmourSlot != -1)) return false;
            }
            bool golden = false;
            for (int i = 0; i < clothing.Length; i++) golden |= clothing[i] == 572;
            return golden == _state.WearingGoldenClothing;
        }
        catch (System.Exception) { return false; }
    }

    private void Retire() => _retired = true;

    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Armour authority belongs to its creating game thread.");
        if (IsDisposed) return;
        _bridge.Retired -= Retire;
        IsDisposed = true;
    }

    /// <summary>
    /// Compares native pointers; null, collected or zero-pointer objects never count as the same,
    /// even as each other.
    /// </summary>
    private static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase left,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase right)
        => left is not null && right is not null && !left.WasCollected &&
           !right.WasCollected && left.Pointer != IntPtr.Zero && left.Pointer == right.Pointer;

    /// <summary>
    /// Bitwise: a NaN equals a NaN with identical bits, while 0 and -0 differ.
    /// </summary>
    private static bool SameFloat(float left, float right)
        => BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);

    /// <summary>
    /// Pure arithmetic. With item 572 flags and armour not ignored, damage is scaled and no slot
    /// changes; ignoreArmour or non-finite damage also passes the state through. Otherwise order
    /// entries are walked from last to first, each equipped slot absorbing up to its points until
    /// one survives.
    /// </summary>
    internal static Calculation Calculate(PlayerArmourAuthority owner, ulong transaction,
        ulong revision, ulong inventoryTransaction, State before, float damage,
        bool ignoreArmour, bool demonic)
    {
        float incoming = damage;
        bool golden = !ignoreArmour && before.WearingGoldenClothing;
        // Example: 40 damage with multiplier 0.5 leaves 20 as RemainingDamage with GoldenApplied
        // true.
        if (golden) damage *= demonic ? before.GoldenDemonicMultiplier :
            before.GoldenGeneralMultiplier;
        // These paths return Before as After with no changes, so settling them advances only
        // revision and transaction.
        if (ignoreArmour || golden || !float.IsFinite(damage))
            return new Calculation(owner, transaction, revision, inventoryTransaction, before, before,
                incoming, damage, golden, [], ignoreArmour, demonic);

        // Worked case: order [0, 1], slot 1 holds 10, slot 0 holds 30, damage 25. Position 1
        // absorbs 10 and breaks (damage 15, next 1); position 0 absorbs 15 and keeps 15, ending
        // with 0 remaining.
        var slots = before.CopySlots();
        var changes = new List<SlotChange>();
        int next = before.NextAvailableOrderIndex;
        for (int order = before.OrderCount - 1; order >= 0 && float.IsFinite(damage); order--)
        {
            int index = before.GetOrderSlot(order);
            var slot = slots[index];
            if (!slot.IsEquipped) continue;
            // Non-finite points count as zero, so that slot absorbs nothing and breaks.
            float old = float.IsFinite(slot.RemainingPoints) ? slot.RemainingPoints : 0f;
            float absorbed = damage > old ? old : damage;
            damage -= absorbed;
            // Equality breaks too: 10 damage on 10 points breaks the slot and leaves 0 damage.
            bool broken = absorbed >= old;
            // A broken slot becomes empty, key and id zero, but keeps its old points value.
            var replacement = broken ? new Slot(index, 0, 0, slot.RemainingPoints) :
                slot with { RemainingPoints = slot.RemainingPoints - absorbed };
            slots[index] = replacement;
            changes.Add(new SlotChange(order, slot, replacement, absorbed, broken));
            if (!broken) break;
            // The cursor takes the order position of the latest broken slot.
            next = order;
        }

        // With no change After is the same object as Before; otherwise a new State keeps order and
        // multipliers and takes the new cursor.
        var after = changes.Count == 0 ? before : new State(slots, before.CopyOrder(), next,
            before.WearingGoldenClothing, before.GoldenGeneralMultiplier,
            before.GoldenDemonicMultiplier);
        return new Calculation(owner, transaction, revision, inventoryTransaction, before, after,
            incoming, damage, false, [.. changes], ignoreArmour, demonic);
    }

    /// <summary>
    /// Above the threshold, a hit larger than health is clamped to floor(health) - 1: health 50.7,
    /// threshold 10, incoming 80 gives 49. A block then multiplies and truncates, so 49 at 0.5
    /// gives 24.
    /// </summary>
    internal static int CalculateNetworkDamage(int incoming, float health,
        int lowHealthThreshold, bool blocked, float nativeBlockDamageMultiplier)
    {
        int damage = incoming;
        // A NaN health counts as above the threshold, but damage > NaN is false, so damage stays
        // unchanged.
        if (!(lowHealthThreshold >= health) && damage > health)
        {
            int maximum = NativeTruncate(MathF.Floor(health)) - 1;
            damage = damage < 1 ? 1 : damage > maximum ? maximum : damage;
        }
        return blocked ? NativeTruncate(damage * nativeBlockDamageMultiplier) : damage;
    }

    /// <summary>
    /// Blocks only while blocking and not for fall damage or suffocation, when the attacker
    /// position is within a tiny squared distance of the origin or the forward vector's dot product
    /// with the offset to the attacker is positive. Forward (0,0,1), actor at origin, attacker at
    /// (0,0,-2) gives -2 and no block.
    /// </summary>
    internal static bool CalculateNetworkBlock(bool damageControllerBlocking, ImpactType impactType,
        UnityEngine.Vector3 actorPosition, UnityEngine.Vector3 actorForward,
        UnityEngine.Vector3 attackerPosition)
        => damageControllerBlocking && impactType is not ImpactType.FallDamage and not ImpactType.Suffocate &&
            (attackerPosition.y * attackerPosition.y + attackerPosition.x * attackerPosition.x +
                attackerPosition.z * attackerPosition.z < 9.9999994e-11f ||
             actorForward.y * (attackerPosition.y - actorPosition.y) +
                actorForward.x * (attackerPosition.x - actorPosition.x) +
                actorForward.z * (attackerPosition.z - actorPosition.z) > 0f);

    /// <summary>
    /// Non-positive or NaN remaining damage keeps health and target as given.
    /// </summary>
    internal static HealthNumbers CalculateHitHealth(float remainingDamage, float health,
        float targetHealth, float minimum, float maximum, float sickness)
        => !(remainingDamage > 0f) ? new HealthNumbers(health, targetHealth) :
           CalculateVitalsDamage(remainingDamage, health, minimum, maximum, sickness);

    /// <summary>
    /// Health 80, damage 30, range 0..100, sickness 40 gives health 50 and target 50; sickness 60
    /// gives target 40. NaN damage leaves health unclamped.
    /// </summary>
    internal static HealthNumbers CalculateVitalsDamage(float damage, float health,
        float minimum, float maximum, float sickness)
    {
        if (!float.IsNaN(damage)) health = NativeClamp(health + -damage, minimum, maximum);
        float adjusted = maximum - sickness;
        return new HealthNumbers(health, health < adjusted ? health : adjusted);
    }

    /// <summary>
    /// Takes a fixed 13 off stamina within the range and returns gameTime as the action time.
    /// </summary>
    internal static BlockStaminaNumbers CalculateNetworkBlockedStamina(
        float stamina, float minimum, float maximum, float gameTime)
        => new(NativeClamp(stamina + -13f, minimum, maximum), gameTime);

    /// <summary>
    /// Minimum is tested first, so it wins over a lower maximum, and NaN passes through unchanged.
    /// </summary>
    private static float NativeClamp(float value, float minimum, float maximum)
        => minimum > value ? minimum : value > maximum ? maximum : value;

    /// <summary>
    /// Truncates toward zero for finite values in [int.MinValue, 2^31), so 24.9 gives 24 and -3.7
    /// gives -3; NaN, infinities and out-of-range values give int.MinValue.
    /// </summary>
    private static int NativeTruncate(float value)
        => float.IsFinite(value) &&
            !(value < int.MinValue) && !(value >= -(float)int.MinValue) ? (int)value : int.MinValue;
}
