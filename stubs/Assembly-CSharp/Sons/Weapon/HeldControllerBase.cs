// Stand-in for Assembly-CSharp (Sons.Weapon.HeldControllerBase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class HeldControllerBase : global::UnityEngine.MonoBehaviour
    {
        public HeldControllerBase(nint pointer) : base(pointer) { }
        public HeldControllerBase() : base(global::System.IntPtr.Zero) { }
        public static bool _forceFirstLook;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _itemInstance;
    }
}
