// Stand-in for bolt (BoltInternal.GlobalEventListenerBase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace BoltInternal
{
    public partial class GlobalEventListenerBase : global::Il2CppSystem.Object
    {
        public GlobalEventListenerBase(nint pointer) : base(pointer) { }
        public GlobalEventListenerBase() : base(global::System.IntPtr.Zero) { }
        /// <summary>
        /// Empty here; Bolt passes this call on to every registered global listener.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ConnectedInvoke(global::BoltConnection arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisconnectedInvoke(global::BoltConnection arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void BoltStartBeginInvoke() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StreamDataReceivedInvoke(global::BoltConnection arg0, global::UdpKit.UdpStreamData arg1) {  }
    }
}
