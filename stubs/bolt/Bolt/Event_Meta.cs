// Stand-in for bolt (Bolt.Event_Meta): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Event_Meta : global::Bolt.NetworkObj_Meta
    {
        public Event_Meta(nint pointer) : base(pointer) { }
        public Event_Meta() : base(global::System.IntPtr.Zero) { }
    }
}
