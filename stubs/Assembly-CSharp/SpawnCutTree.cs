// Stand-in for Assembly-CSharp (SpawnCutTree): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SpawnCutTree : global::Bolt.Event
{
    public SpawnCutTree(nint pointer) : base(pointer) { }
    public SpawnCutTree() : base(global::System.IntPtr.Zero) { }
    public int CutPrefabId { get; set; }
    public float UniformScale { get; set; }
    public global::Il2CppSystem.Guid Guid { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
    public global::UnityEngine.Vector3 Force { get; set; }
    public global::UnityEngine.Vector3 ForcePosition { get; set; }
}
