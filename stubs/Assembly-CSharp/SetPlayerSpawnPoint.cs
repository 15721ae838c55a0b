// Stand-in for Assembly-CSharp (SetPlayerSpawnPoint): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SetPlayerSpawnPoint : global::Bolt.Event
{
    public SetPlayerSpawnPoint(nint pointer) : base(pointer) { }
    public SetPlayerSpawnPoint() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
    public int Race { get; set; }
}
