// Stand-in for Assembly-CSharp (SetPlayerSpawnPoint): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class SetPlayerSpawnPoint : global::Bolt.Event
{
    public SetPlayerSpawnPoint(nint pointer) : base(pointer) { }
    static SetPlayerSpawnPoint() => global::NativeGameClass.Register<SetPlayerSpawnPoint>();
    public SetPlayerSpawnPoint() : base(global::NativeGameClass.New<SetPlayerSpawnPoint>()) { }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
    public int Race { get; set; }
}
