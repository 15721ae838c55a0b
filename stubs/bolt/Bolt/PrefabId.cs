// Stand-in for bolt (Bolt.PrefabId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class PrefabId : global::Il2CppSystem.Object
    {
        public PrefabId(nint pointer) : base(pointer) { }
        public PrefabId() : base(global::System.IntPtr.Zero) { }
        public int Value { get; set; }
    }
}
