// Stand-in for Assembly-CSharp (StructureCraftingNodeCreate): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class StructureCraftingNodeCreate : global::Bolt.Event
{
    public StructureCraftingNodeCreate(nint pointer) : base(pointer) { }
    static StructureCraftingNodeCreate() => global::NativeGameClass.Register<StructureCraftingNodeCreate>();
    public StructureCraftingNodeCreate() : base(global::NativeGameClass.New<StructureCraftingNodeCreate>()) { }
    public global::Bolt.PrefabId PrefabId { get; set; }
    public bool PlaceBuilt { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetParentNetworkIdValue() { return ParentNetworkId; }
    public global::Bolt.NetworkId ParentNetworkId { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
    public global::System.Guid TreeId { get; set; }
}
