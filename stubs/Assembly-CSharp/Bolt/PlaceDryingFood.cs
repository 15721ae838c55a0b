// Stand-in for Assembly-CSharp (Bolt.PlaceDryingFood, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class PlaceDryingFood : global::Bolt.Event
    {
        public PlaceDryingFood(nint pointer) : base(pointer) { }
        static PlaceDryingFood() => global::NativeGameClass.Register<PlaceDryingFood>();
        public PlaceDryingFood() : base(global::NativeGameClass.New<PlaceDryingFood>()) { }
        public global::UnityEngine.Vector3 Position { get; set; }
        public global::UnityEngine.Quaternion Rotation { get; set; }
        public global::Bolt.PrefabId PrefabId { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetParentNetworkIdValue() { return ParentNetworkId; }
        public global::Bolt.NetworkId ParentNetworkId { get; set; }
        public int? DecayState { get; set; }
    }
}
