// Stand-in for bolt (Bolt.NetworkProperty_Mecanim): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_Mecanim : global::Bolt.NetworkProperty
    {
        public NetworkProperty_Mecanim(nint pointer) : base(pointer) { }
        public NetworkProperty_Mecanim() : base(global::System.IntPtr.Zero) { }
        public new int OffsetStorage { get; set; }
        public new string PropertyName { get; set; }
        public new long OffsetProperties { get; set; }
        public global::Bolt.MecanimMode MecanimMode { get; set; }
        public global::Bolt.MecanimDirection MecanimDirection { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool ShouldPullDataFromMecanim(global::Bolt.NetworkState arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnSimulateAfter(global::Bolt.NetworkState arg0) {  }
    }
}
