// Stand-in for Assembly-CSharp (SpawnCutTree): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SpawnCutTree : global::Bolt.Event
{
    public SpawnCutTree(nint pointer) : base(pointer) { }
    public SpawnCutTree() : base(global::System.IntPtr.Zero) { }
    public int CutPrefabId { get; set; }
    public float UniformScale { get; set; }
    public global::Il2CppSystem.Guid Guid { get; set; }
    public object Position { get; set; }
    public object Rotation { get; set; }
    public object Force { get; set; }
    public object ForcePosition { get; set; }
}
