/*
 * Declares private holder types that tie a player inventory frame to an item, its module text or
 * captured module state, and equipment state, for inventory operations that are kept pending. Most
 * fields are readonly and set once in a constructor. Only SourceConfirmed, Published and
 * SendAttempted can change after construction.
 */
namespace Dortelio.Sons;

public sealed partial class PlayerInventoryAuthority : IDisposable
{
    /// <summary>
    /// Pairs an item record with its perishable module. Both fields are readonly, so a clock stays
    /// bound to the same item and module for its whole life.
    /// </summary>
    private sealed class DecayClock
    {
        internal readonly PlayerInventoryAuthority.ItemRecord Item;
        internal readonly global::Sons.Inventory.PerishableItemInstanceModule Module;
        public DecayClock(PlayerInventoryAuthority.ItemRecord item, global::Sons.Inventory.PerishableItemInstanceModule module)
        { Item = item; Module = module; }
    }
    private sealed class PendingPassive
    {
        internal readonly PlayerInventoryFrame Frame;
        internal readonly PlayerInventoryAuthority.ItemRecord Item;
        internal readonly string Before;
        internal readonly string After;
        internal readonly PlayerInventoryModuleState ModuleState;
        internal readonly PlayerInventoryAuthority.EquipmentState Equipment;
        /// <summary>
        /// ModuleState is captured from item.Item when the constructor runs, so it reflects the
        /// item at that moment and not any later change.
        /// </summary>
        public PendingPassive(PlayerInventoryFrame frame, PlayerInventoryAuthority.ItemRecord item, string before, string after, PlayerInventoryAuthority.EquipmentState equipment)
        { Frame = frame; Item = item; Before = before; After = after; ModuleState = PlayerInventoryBaseline.CaptureModuleState(item.Item); Equipment = equipment; }
    }
    private sealed class PendingStow
    {
        internal readonly PlayerInventoryFrame Frame;
        internal readonly string Modules;
        internal readonly PlayerInventoryModuleState ModuleState;
        /// <summary>
        /// SourceConfirmed and Published are not set by the constructor, so they start at their
        /// default values.
        /// </summary>
        internal bool SourceConfirmed;
        internal PlayerInventoryAuthority.EquipmentState Published;
        /// <summary>
        /// Unlike PendingPassive and PendingGrant, the module state here comes from the caller
        /// rather than being captured in the constructor.
        /// </summary>
        public PendingStow(PlayerInventoryFrame frame, string modules, PlayerInventoryModuleState moduleState)
        { Frame = frame; Modules = modules; ModuleState = moduleState; }
    }
    /// <summary>
    /// Has the same fields and constructor shape as PendingStow.
    /// </summary>
    private sealed class PendingHeldEquip
    {
        internal readonly PlayerInventoryFrame Frame;
        internal readonly string Modules;
        internal readonly PlayerInventoryModuleState ModuleState;
        internal bool SourceConfirmed;
        internal PlayerInventoryAuthority.EquipmentState Published;
        public PendingHeldEquip(PlayerInventoryFrame frame, string modules, PlayerInventoryModuleState moduleState)
        { Frame = frame; Modules = modules; ModuleState = moduleState; }
    }
    private sealed class PendingGrant
    {
        internal readonly PlayerInventoryFrame Frame;
        internal readonly PlayerInventoryAuthority.ItemRecord Record;
        internal readonly global::Sons.Inventory.ItemInstance Native;
        internal readonly string Modules;
        internal readonly PlayerInventoryModuleState ModuleState;
        internal readonly PlayerInventoryAuthority.EquipmentState Equipment;
        /// <summary>
        /// SendAttempted starts false and is the only field here that can change after
        /// construction.
        /// </summary>
        internal bool SendAttempted;
        /// <summary>
        /// Module state is captured from the native instance, not from the record.
        /// </summary>
        public PendingGrant(PlayerInventoryFrame frame, PlayerInventoryAuthority.ItemRecord record, global::Sons.Inventory.ItemInstance native, string modules, PlayerInventoryAuthority.EquipmentState equipment)
        { Frame = frame; Record = record; Native = native; Modules = modules; ModuleState = PlayerInventoryBaseline.CaptureModuleState(native); Equipment = equipment; }
    }
}
