// Stand-in for Assembly-CSharp (Bolt.StructureHitEvent, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class StructureHitEvent : global::Bolt.Event
    {
        public StructureHitEvent(nint pointer) : base(pointer) { }
        static StructureHitEvent() => global::NativeGameClass.Register<StructureHitEvent>();
        public StructureHitEvent() : base(global::NativeGameClass.New<StructureHitEvent>()) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
        public global::Bolt.NetworkId TargetNetworkId { get; set; }
        public float Damage { get; set; }
        public int ImpactType { get; set; }
        public float Radius { get; set; }
        public global::UnityEngine.Vector3 Center { get; set; }
    }
}
