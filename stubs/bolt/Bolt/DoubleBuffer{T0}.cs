// Stand-in for bolt (Bolt.DoubleBuffer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class DoubleBuffer<T0> : global::Il2CppSystem.Object
    {
        public DoubleBuffer(nint pointer) : base(pointer) { }
        public DoubleBuffer() : base(global::System.IntPtr.Zero) { }
        public T0 Previous { get; set; }
        public T0 Current { get; set; }
    }
}
