// Stand-in for Assembly-CSharp (Sons.Events.EventRegistry): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Events
{
    public partial class EventRegistry : global::Il2CppSystem.Object
    {
        public EventRegistry(nint pointer) : base(pointer) { }
        public EventRegistry() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Register(object arg0, global::System.Action<global::Il2CppSystem.Object> arg1) {  }
    }
}
