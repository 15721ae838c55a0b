// Stand-in for Assembly-CSharp (SpawnLootItemEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class SpawnLootItemEvent : global::Bolt.Event
{
    public SpawnLootItemEvent(nint pointer) : base(pointer) { }
    static SpawnLootItemEvent() => global::NativeGameClass.Register<SpawnLootItemEvent>();
    public SpawnLootItemEvent() : base(global::NativeGameClass.New<SpawnLootItemEvent>()) { }
    public int ItemId { get; set; }
    public bool Dynamic { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
}
