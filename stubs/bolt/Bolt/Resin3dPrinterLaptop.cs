// Stand-in for bolt (Bolt.Resin3dPrinterLaptop): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterLaptop : global::UnityEngine.MonoBehaviour
    {
        public Resin3dPrinterLaptop(nint pointer) : base(pointer) { }
        public Resin3dPrinterLaptop() : base(global::System.IntPtr.Zero) { }
        public object _availableBlueprints;
        public int _currentBlueprintIndex;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsValidBlueprintForGameMode(int arg0) {  return default!; }
        public bool _isBusy;
        public object _printerState;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetCurrentBlueprintIdRemotely(int arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartPrint(bool arg0) {  }
        public global::UnityEngine.Object _connectedPrinter;
        public global::BoltEntity entity;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCycle3dPrints(global::UnityEngine.InputSystem.InputAction.CallbackContext arg0) {  }
    }
}
