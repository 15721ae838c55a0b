// Stand-in for bolt (Bolt.DropVailActorEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class DropVailActorEvent : global::Bolt.Event
    {
        public DropVailActorEvent(nint pointer) : base(pointer) { }
        public DropVailActorEvent() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Vector3 Position { get; set; }
        public global::UnityEngine.Quaternion Rotation { get; set; }
        public int TypeId { get; set; }
        public int VariationId { get; set; }
        public int State { get; set; }
        public int AreaMask { get; set; }
    }
}
