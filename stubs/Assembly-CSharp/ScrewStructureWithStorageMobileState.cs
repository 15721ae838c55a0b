// Stand-in for Assembly-CSharp (ScrewStructureWithStorageMobileState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ScrewStructureWithStorageMobileState : global::Il2CppSystem.Object
{
    public ScrewStructureWithStorageMobileState(nint pointer) : base(pointer) { }
    public ScrewStructureWithStorageMobileState() : base(global::System.IntPtr.Zero) { }
    public global::NetworkArray_Entity SupportingScrewStructures { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTranslationControllerNetworkIdValue() { return TranslationControllerNetworkId; }
    public global::Bolt.NetworkId TranslationControllerNetworkId { get; set; }
    public global::Bolt.NetworkTransform Transform { get; set; }
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::UnityEngine.Vector3> VectorBuffer { get; set; }
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::Bolt.StoredItemsData> StorageSlots { get; set; }
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<int> SlotAvailability { get; set; }
    public bool GoldPlated { get; set; }
    public int ElectricityConnectorNum { get; set; }
    public bool IsActiveState { get; set; }
}
