// Stand-in for Assembly-CSharp (Sons.Ai.Vail.MeleeWeapon): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class MeleeWeapon : global::Il2CppSystem.Object
    {
        public MeleeWeapon(nint pointer) : base(pointer) { }
        public MeleeWeapon() : base(global::System.IntPtr.Zero) { }
        public int _animStateHash;
        public bool _enabled;
        public global::UnityEngine.GameObject _gameObject;
    }
}
