// Stand-in for Assembly-CSharp (Sons.Gameplay.RebreatherController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class RebreatherController : global::UnityEngine.MonoBehaviour
    {
        public RebreatherController(nint pointer) : base(pointer) { }
        /// <summary>
        /// Wraps a null pointer here. The Il2CppInterop constructor allocates a native object.
        /// </summary>
        public RebreatherController() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _itemInstance;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _airCapacity;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _vitals;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerAnimator;
        public bool _isInitialised;
        public bool _isUnequipping;
        public bool _isStashing;
        public bool _isDropping;
        public bool _isEquippingPrevious;
        public bool _firstLookIsRunning;
        public bool _isRefilling;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsLocalPlayer() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsItemIdle() {  return default!; }
    }
}
