// Stand-in for bolt (Bolt.Command): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Command : global::Il2CppSystem.Object
    {
        public Command(nint pointer) : base(pointer) { }
        public Command() : base(global::System.IntPtr.Zero) { }
        public bool IsFirstExecution { get; set; }
        public global::Bolt.NetworkObj_Meta Meta { get; set; }
        public ushort Sequence { get; set; }
        public int _ServerFrame_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadInput() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadResult() {  }
    }
}
