// Stand-in for Assembly-CSharp (IScrewStructureWithStorageState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IScrewStructureWithStorageState : global::Il2CppSystem.Object
{
    public IScrewStructureWithStorageState(nint pointer) : base(pointer) { }
    public IScrewStructureWithStorageState() : base(global::System.IntPtr.Zero) { }
    public global::Bolt.NetworkArray_Objects<global::Bolt.StoredItemsData> StorageSlots { get; set; }
}
