// Stand-in for bolt (Bolt.EntityChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EntityChannel : global::BoltChannel
    {
        public EntityChannel(nint pointer) : base(pointer) { }
        public EntityChannel() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.Dictionary<global::Bolt.NetworkId, global::Bolt.EntityProxy> _incommingDict;
        public global::BoltConnection _cn;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadUpdate(global::Bolt.Packet arg0) {  }
        public partial class CommandChannel : global::BoltChannel
        {
            public CommandChannel(nint pointer) : base(pointer) { }
            public CommandChannel() : base(global::System.IntPtr.Zero) { }
            public global::BoltConnection _cn;
        }
    }
}
