// Stand-in for Assembly-CSharp (Sons.Input.InputSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input
{
    public partial class InputSystem : global::Il2CppSystem.Object
    {
        public InputSystem(nint pointer) : base(pointer) { }
        public InputSystem() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetButtonDown(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetState(object arg0) {  return default!; }
        public static global::Sons.Input.SonsInputMapping _sonsInputMapping;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object SetRangedWeaponAimingState(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static float GetAxis(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IsPressed(bool arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetButtonDown(bool arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetButtonPress(bool arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void IsPastButtonPress(bool arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetButton(bool arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetNewInputAction(bool arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetNewInputAction(bool arg0, global::TheForest.Utils.InputState arg1, global::Sons.Input.InputSystem.Action arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetAxis(float arg0, global::Sons.Input.InputSystem.Action arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool IsPressed(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetButtonPress(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool IsPastButtonPress(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetButton(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetNewInputAction(global::Sons.Input.InputSystem.Action arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetNewInputAction(global::TheForest.Utils.InputState arg0, global::Sons.Input.InputSystem.Action arg1) {  return default!; }
        public partial class Action : global::UnityEngine.MonoBehaviour
        {
            public Action(nint pointer) : base(pointer) { }
            public Action() : base(global::System.IntPtr.Zero) { }
            public bool triggered;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool WasReleasedThisFrame() {  return default!; }
        }
        public partial class Actions : global::Il2CppSystem.Object
        {
            public Actions(nint pointer) : base(pointer) { }
            public Actions() : base(global::System.IntPtr.Zero) { }
            public static global::Sons.Input.InputSystem.Action Run { get; set; }
            public static global::Sons.Input.InputSystem.Action Vertical { get; set; }
            public static global::Sons.Input.InputSystem.Action PrimaryAction { get; set; }
            public static global::Sons.Input.InputSystem.Action Reload { get; set; }
        }
        public partial class InputMapping : global::Il2CppSystem.Object
        {
            public InputMapping(nint pointer) : base(pointer) { }
            public InputMapping() : base(global::System.IntPtr.Zero) { }
            public static InputMapping @default;
        }
        public partial class SonsInput : global::Il2CppSystem.Object
        {
            public SonsInput(nint pointer) : base(pointer) { }
            public SonsInput() : base(global::System.IntPtr.Zero) { }
        }
    }
}
