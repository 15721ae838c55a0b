// Stand-in for bolt (IPrefabPool): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IPrefabPool : global::Il2CppSystem.Object
{
    public IPrefabPool(nint pointer) : base(pointer) { }
    public IPrefabPool() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.GameObject LoadPrefab(global::Bolt.PrefabId arg0) {  return default!; }
}
