// Stand-in for bolt (Bolt.NetworkArray_Integer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkArray_Integer : global::Il2CppSystem.Object
    {
        public NetworkArray_Integer(nint pointer) : base(pointer) { }
        public NetworkArray_Integer() : base(global::System.IntPtr.Zero) { }
        public int Length { get; set; }
        public int this[int index] { get => default!; set { } }
    }
}
