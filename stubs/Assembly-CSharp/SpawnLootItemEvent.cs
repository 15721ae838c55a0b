// Stand-in for Assembly-CSharp (SpawnLootItemEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SpawnLootItemEvent : global::Il2CppSystem.Object
{
    public SpawnLootItemEvent(nint pointer) : base(pointer) { }
    public SpawnLootItemEvent() : base(global::System.IntPtr.Zero) { }
    public int ItemId { get; set; }
    public bool Dynamic { get; set; }
    public object Position { get; set; }
    public object Rotation { get; set; }
}
