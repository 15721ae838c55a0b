// Stand-in for Assembly-CSharp (Bolt.StorageContainerOpened, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class StorageContainerOpened : global::Bolt.Event
    {
        public StorageContainerOpened(nint pointer) : base(pointer) { }
        static StorageContainerOpened() => global::NativeGameClass.Register<StorageContainerOpened>();
        public StorageContainerOpened() : base(global::NativeGameClass.New<StorageContainerOpened>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetContainerEntityNetworkIdValue() { return ContainerEntityNetworkId; }
        public global::Bolt.NetworkId ContainerEntityNetworkId { get; set; }
        public int? ContentsSeed { get; set; }
    }
}
