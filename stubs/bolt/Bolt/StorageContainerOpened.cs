// Stand-in for bolt (Bolt.StorageContainerOpened): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class StorageContainerOpened : global::Bolt.Event
    {
        public StorageContainerOpened(nint pointer) : base(pointer) { }
        public StorageContainerOpened() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetContainerEntityNetworkIdValue() { return ContainerEntityNetworkId; }
        public global::Bolt.NetworkId ContainerEntityNetworkId { get; set; }
        public int? ContentsSeed { get; set; }
    }
}
