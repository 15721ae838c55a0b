// Stand-in for Assembly-CSharp (Sons.Multiplayer.Client.updateMecanimRemoteState): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
namespace Sons.Multiplayer.Client
{
    public partial class updateMecanimRemoteState : global::Bolt.Event
    {
        public updateMecanimRemoteState(nint pointer) : base(pointer) { }
        static updateMecanimRemoteState() => global::NativeGameClass.Register<updateMecanimRemoteState>();
        public updateMecanimRemoteState() : base(global::NativeGameClass.New<updateMecanimRemoteState>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
        public global::BoltEntity Target { get; set; }
        public int layer;
        public int hash;
        public bool anyState;
        public float normalizedTime;
    }
}
