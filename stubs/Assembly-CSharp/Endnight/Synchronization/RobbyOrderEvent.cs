// Stand-in for Assembly-CSharp (Endnight.Synchronization.RobbyOrderEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
namespace Endnight.Synchronization
{
    public partial class RobbyOrderEvent : global::Bolt.Event
    {
        public RobbyOrderEvent(nint pointer) : base(pointer) { }
        static RobbyOrderEvent() => global::NativeGameClass.Register<RobbyOrderEvent>();
        public RobbyOrderEvent() : base(global::NativeGameClass.New<RobbyOrderEvent>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GettargetNetworkIdValue() { return targetNetworkId; }
        public global::Bolt.NetworkId targetNetworkId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetplayerEntityNetworkIdValue() { return playerEntityNetworkId; }
        public global::Bolt.NetworkId playerEntityNetworkId { get; set; }
        public int orderEventType;
        public int orderType;
        public int orderSubType1;
        public int orderSubType2;
        public global::BoltEntity playerEntity;
        public global::BoltEntity target;
    }
}
