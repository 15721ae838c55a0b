// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerEffects): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerEffects : global::UnityEngine.MonoBehaviour
    {
        public PlayerEffects(nint pointer) : base(pointer) { }
        public PlayerEffects() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _onFireEffect;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisableFireObject() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool ToggleBurningFx() {  return default!; }
    }
}
