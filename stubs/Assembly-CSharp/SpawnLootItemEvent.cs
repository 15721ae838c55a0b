// Stand-in for Assembly-CSharp (SpawnLootItemEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SpawnLootItemEvent : global::Il2CppSystem.Object
{
    public SpawnLootItemEvent(nint pointer) : base(pointer) { }
    public SpawnLootItemEvent() : base(global::System.IntPtr.Zero) { }
    public int ItemId { get; set; }
    public bool Dynamic { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
}
