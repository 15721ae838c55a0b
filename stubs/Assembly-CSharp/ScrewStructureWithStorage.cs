// Stand-in for Assembly-CSharp (ScrewStructureWithStorage): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ScrewStructureWithStorage : global::UnityEngine.MonoBehaviour
{
    public ScrewStructureWithStorage(nint pointer) : base(pointer) { }
    public ScrewStructureWithStorage() : base(global::System.IntPtr.Zero) { }
    public global::BoltEntity entity;
    public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.StructureStorage> _storageSlots;
    public bool _isBusy;
}
