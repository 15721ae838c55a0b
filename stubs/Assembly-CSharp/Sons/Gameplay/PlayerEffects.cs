// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerEffects): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerEffects : global::UnityEngine.MonoBehaviour
    {
        public PlayerEffects(nint pointer) : base(pointer) { }
        public PlayerEffects() : base(global::System.IntPtr.Zero) { }
        public static object ToggleBurningFx { get; set; }
        public static object DisableFireObject { get; set; }
        public global::UnityEngine.GameObject _onFireEffect;
    }
}
