// Stand-in for Assembly-CSharp (Sons.Input.InputSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input
{
    public partial class InputSystem : global::Il2CppSystem.Object
    {
        public InputSystem(nint pointer) : base(pointer) { }
        public InputSystem() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void GetButtonDown(global::Sons.Input.InputSystem.Action arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetState(object arg0) {  return default!; }
        public static global::Sons.Input.SonsInputMapping _sonsInputMapping;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object SetRangedWeaponAimingState(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object GetAxis(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void GetButtonDown(object arg0) {  }
        public partial class Action : global::UnityEngine.MonoBehaviour
        {
            public Action(nint pointer) : base(pointer) { }
            public Action() : base(global::System.IntPtr.Zero) { }
            public bool triggered;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool WasReleasedThisFrame() {  return default!; }
            public bool enabled;
        }
        public partial class Actions : global::Il2CppSystem.Object
        {
            public Actions(nint pointer) : base(pointer) { }
            public Actions() : base(global::System.IntPtr.Zero) { }
            public static object Vertical { get; set; }
            public static global::Sons.Input.InputSystem.Action Run { get; set; }
            public static object PrimaryAction { get; set; }
            public static object Reload { get; set; }
        }
        public partial class global : global::Il2CppSystem.Object
        {
            public global(nint pointer) : base(pointer) { }
            public global() : base(global::System.IntPtr.Zero) { }
        }
        public partial class InputMapping : global::Il2CppSystem.Object
        {
            public InputMapping(nint pointer) : base(pointer) { }
            public InputMapping() : base(global::System.IntPtr.Zero) { }
            public static object @default;
        }
        public partial class SonsInput : global::Il2CppSystem.Object
        {
            public SonsInput(nint pointer) : base(pointer) { }
            public SonsInput() : base(global::System.IntPtr.Zero) { }
        }
    }
}
