// Stand-in for bolt (Bolt.EntityChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EntityChannel : global::Il2CppSystem.Object
    {
        public EntityChannel(nint pointer) : base(pointer) { }
        public EntityChannel() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Object _incommingDict;
        public object _cn;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadUpdate(global::Bolt.Packet arg0) {  }
        public partial class CommandChannel : global::Il2CppSystem.Object
        {
            public CommandChannel(nint pointer) : base(pointer) { }
            public CommandChannel() : base(global::System.IntPtr.Zero) { }
            public global::BoltConnection _cn;
        }
    }
}
