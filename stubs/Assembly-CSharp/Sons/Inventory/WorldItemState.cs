// Stand-in for Assembly-CSharp (Sons.Inventory.WorldItemState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class WorldItemState : global::Il2CppSystem.Object
    {
        public WorldItemState(nint pointer) : base(pointer) { }
        public WorldItemState() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::WorldItemStateData> ItemStateData { get; set; }
        public string ObjectNameId { get; set; }
        public int State { get; set; }
        public global::Vector3S Position { get; set; }
        public global::Vector3S Rotation { get; set; }
        public int ItemId { get; set; }
        public bool RuntimeCreated { get; set; }
    }
}
