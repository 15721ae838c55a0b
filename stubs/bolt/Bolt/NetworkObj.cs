// Stand-in for bolt (Bolt.NetworkObj): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkObj : global::Il2CppSystem.Object
    {
        public NetworkObj(nint pointer) : base(pointer) { }
        public NetworkObj() : base(global::System.IntPtr.Zero) { }
        public global::Bolt.NetworkObj_Meta Meta { get; set; }
        public int OffsetStorage { get; set; }
        public int OffsetProperties { get; set; }
        public int OffsetObjects { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase RootState { get; set; }
        public global::Bolt.NetworkStorage Storage { get; set; }
    }
}
