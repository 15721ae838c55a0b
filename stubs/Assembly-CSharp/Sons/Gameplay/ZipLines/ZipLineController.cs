// Stand-in for Assembly-CSharp (Sons.Gameplay.ZipLines.ZipLineController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.ZipLines
{
    public partial class ZipLineController : global::Bolt.EntityBehaviour
    {
        public ZipLineController(nint pointer) : base(pointer) { }
        /// <summary>
        /// Wraps a null pointer, so no native object stands behind it. The Il2CppInterop
        /// parameterless constructor allocates a new native object instead.
        /// </summary>
        public ZipLineController() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool PlayerCanGrabZipLine() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ShowUI(bool arg0) {  }
        public global::UnityEngine.Transform _connectionPoint;
        public global::Sons.Gameplay.ZipLines.ZipLineAnchor _anchorA;
        public global::Sons.Gameplay.ZipLines.ZipLineAnchor _anchorB;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Gameplay.ZipLines.ZiplineHook CreateAndAttachToHook(global::UnityEngine.Transform arg0, global::Sons.Gameplay.ZipLines.ZipLineAnchor arg1, bool arg2, bool arg3, float arg4) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DetachRiderFromHook(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Gameplay.ZipLines.ZipLineAnchor GetDestinationAnchor(global::UnityEngine.Vector3 arg0, global::UnityEngine.Vector3 arg1) {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gameplay.ZipLines.ZiplineHook> _hooks;
        public bool _shouldDaisiyChainZipline;
        public bool _connectingToAnotherZipline;
        public global::UnityEngine.Object _ziplineConnectionForAnchorA;
        public global::UnityEngine.Object _ziplineConnectionForAnchorB;
        public global::UnityEngine.Object _ziplineHookAsset;
        public global::UnityEngine.Vector3 _ropeDirection;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Vector3 CalculateClosestPointOnRope(global::UnityEngine.Vector3 arg0) {  return default!; }
        public global::UnityEngine.Collider _ropeTrigger;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::UnityEngine.RaycastHit> _raycastHits;
        public float _playerGroundClearance;
        public object _collideMask;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CanClearGround(global::UnityEngine.Vector3 arg0, object arg1, object arg2, object arg3) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnActivateZipLine() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DetachRiderFromHook() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnActivateZipLine(global::UnityEngine.InputSystem.InputAction.CallbackContext arg0) {  }
    }
}
