// Stand-in for Assembly-CSharp (Sons.Multiplayer.Dedicated.DedicatedServerBoostrap): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer.Dedicated
{
    public partial class DedicatedServerBoostrap : global::Il2CppSystem.Object
    {
        public DedicatedServerBoostrap(nint pointer) : base(pointer) { }
        public DedicatedServerBoostrap() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CreateDedicated() {  }
    }
}
