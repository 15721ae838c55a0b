// Stand-in for Assembly-CSharp (Sons.Characters.VailActorGolfCartAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Characters
{
    public partial class VailActorGolfCartAction : global::UnityEngine.MonoBehaviour
    {
        public VailActorGolfCartAction(nint pointer) : base(pointer) { }
        public VailActorGolfCartAction() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Gameplay.GolfCartController _golfCartController;
        public int _slotIndex;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Sons_Gameplay_IGolfCartAction_Initialize(global::Sons.Gameplay.GolfCartController arg0, int arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Sons_Gameplay_IGolfCartAction_Disconnect(global::Sons.Gameplay.GolfCartController arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDisconnect() {  }
    }
}
