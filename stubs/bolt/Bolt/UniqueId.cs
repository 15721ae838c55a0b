// Stand-in for bolt (Bolt.UniqueId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class UniqueId : global::Il2CppSystem.Object
    {
        public UniqueId(nint pointer) : base(pointer) { }
        public UniqueId() : base(global::System.IntPtr.Zero) { }
        public bool IsNone { get; set; }
    }
}
