// Stand-in for bolt (Bolt.EventChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EventChannel : global::BoltChannel
    {
        public EventChannel(nint pointer) : base(pointer) { }
        public EventChannel() : base(global::System.IntPtr.Zero) { }
    }
}
