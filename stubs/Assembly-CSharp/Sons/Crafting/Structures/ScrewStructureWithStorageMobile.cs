// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.ScrewStructureWithStorageMobile): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class ScrewStructureWithStorageMobile : global::Bolt.EntityBehaviour
    {
        public ScrewStructureWithStorageMobile(nint pointer) : base(pointer) { }
        public ScrewStructureWithStorageMobile() : base(global::System.IntPtr.Zero) { }
        public int? _Sons_Crafting_Structures_IScrewStructureSaveID_SaveId_k__BackingField;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _translationControllerTransform;
        public global::BoltEntity entity;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.StructureStorage> _storageSlots;
        public bool _isBusy;
        public int Length { get; set; }
        public object this[int index] { get => default!; set { } }
    }
}
