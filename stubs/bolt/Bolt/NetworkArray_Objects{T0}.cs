// Stand-in for bolt (Bolt.NetworkArray_Objects): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkArray_Objects<T0> : global::Il2CppSystem.Object
    {
        public NetworkArray_Objects(nint pointer) : base(pointer) { }
        public NetworkArray_Objects() : base(global::System.IntPtr.Zero) { }
        public int Length { get; set; }
        public T0 this[int index] { get => default!; set { } }
    }
}
