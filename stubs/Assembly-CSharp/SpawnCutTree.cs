// Stand-in for Assembly-CSharp (SpawnCutTree): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class SpawnCutTree : global::Bolt.Event
{
    public SpawnCutTree(nint pointer) : base(pointer) { }
    static SpawnCutTree() => global::NativeGameClass.Register<SpawnCutTree>();
    public SpawnCutTree() : base(global::NativeGameClass.New<SpawnCutTree>()) { }
    public int CutPrefabId { get; set; }
    public float UniformScale { get; set; }
    public global::Il2CppSystem.Guid Guid { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Quaternion Rotation { get; set; }
    public global::UnityEngine.Vector3 Force { get; set; }
    public global::UnityEngine.Vector3 ForcePosition { get; set; }
}
