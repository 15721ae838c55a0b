// Stand-in for bolt (Bolt.PrefabDatabase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class PrefabDatabase : global::UnityEngine.ScriptableObject
    {
        public PrefabDatabase(nint pointer) : base(pointer) { }
        public PrefabDatabase() : base(global::System.IntPtr.Zero) { }
        /// <summary>
        /// Always null here; Bolt returns the prefab registered under that id.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::UnityEngine.GameObject Find(global::Bolt.PrefabId arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateLookup() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Add(global::BoltEntity arg0) {  }
        public static global::Il2CppSystem.Collections.Generic.Dictionary<global::Bolt.PrefabId, global::UnityEngine.GameObject> _lookup;
        public static global::Bolt.PrefabDatabase Instance;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.GameObject> Prefabs;
    }
}
