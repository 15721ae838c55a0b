// Stand-in for Assembly-CSharp (Sons.Weapon.DamageCallbackMono): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class DamageCallbackMono : global::UnityEngine.MonoBehaviour
    {
        public DamageCallbackMono(nint pointer) : base(pointer) { }
        public DamageCallbackMono() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.MulticastDelegate _impactReceivers;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _impactValidateOverrideCallback;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _breakReceivers;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _blockReceivers;
    }
}
