// Stand-in for bolt (Bolt.NetworkObj_Meta): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkObj_Meta : global::Il2CppSystem.Object
    {
        public NetworkObj_Meta(nint pointer) : base(pointer) { }
        public NetworkObj_Meta() : base(global::System.IntPtr.Zero) { }
        public global::TypeId TypeId { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Bolt.NetworkPropertyInfo> Properties { get; set; }
    }
}
