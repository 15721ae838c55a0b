// Stand-in for Assembly-CSharp (Bolt.DropVailActorEvent, a Bolt event of the game, a native class of the runtime): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class DropVailActorEvent : global::Bolt.Event
    {
        public DropVailActorEvent(nint pointer) : base(pointer) { }
        static DropVailActorEvent() => global::NativeGameClass.Register<DropVailActorEvent>();
        public DropVailActorEvent() : base(global::NativeGameClass.New<DropVailActorEvent>()) { }
        public global::UnityEngine.Vector3 Position { get; set; }
        public global::UnityEngine.Quaternion Rotation { get; set; }
        public int TypeId { get; set; }
        public int VariationId { get; set; }
        public int State { get; set; }
        public int AreaMask { get; set; }
    }
}
