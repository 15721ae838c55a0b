// Stand-in for Assembly-CSharp (BoltPrefabs): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltPrefabs : global::Il2CppSystem.Object
{
    public BoltPrefabs(nint pointer) : base(pointer) { }
    public BoltPrefabs() : base(global::System.IntPtr.Zero) { }
    public static global::Bolt.PrefabId PlayerNetwork { get; set; }
}
