// Stand-in for bolt (Bolt.NetworkProperty): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty : global::Il2CppSystem.Object
    {
        public NetworkProperty(nint pointer) : base(pointer) { }
        public NetworkProperty() : base(global::System.IntPtr.Zero) { }
        public string PropertyName { get; set; }
        public global::Bolt.NetworkObj_Meta PropertyMeta { get; set; }
        public int OffsetStorage { get; set; }
        public int OffsetProperties { get; set; }
        public global::PropertyInterpolationSettings Interpolation { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Read() {  }
    }
}
