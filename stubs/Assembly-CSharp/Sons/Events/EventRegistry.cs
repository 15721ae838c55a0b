// Stand-in for Assembly-CSharp (Sons.Events.EventRegistry): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Events
{
    public partial class EventRegistry : global::Il2CppSystem.Object
    {
        public EventRegistry(nint pointer) : base(pointer) { }
        public EventRegistry() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Register(global::Il2CppSystem.Object arg0, global::System.Action<global::Il2CppSystem.Object> arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Register(global::Il2CppSystem.Object arg0, global::Sons.Events.EventRegistry.SubscriberCallback arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Register(object arg0, global::System.Action<global::Il2CppSystem.Object> arg1) {  }
        public partial class SubscriberCallback : global::Il2CppSystem.MulticastDelegate
        {
            public SubscriberCallback(nint pointer) : base(pointer) { }
            public SubscriberCallback() : base(global::System.IntPtr.Zero) { }
        }
    }
}
