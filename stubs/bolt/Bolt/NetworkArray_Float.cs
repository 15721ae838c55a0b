// Stand-in for bolt (Bolt.NetworkArray_Float): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkArray_Float : global::Il2CppSystem.Object
    {
        public NetworkArray_Float(nint pointer) : base(pointer) { }
        public NetworkArray_Float() : base(global::System.IntPtr.Zero) { }
        public int Length { get; set; }
        public float this[int index] { get => default!; set { } }
    }
}
