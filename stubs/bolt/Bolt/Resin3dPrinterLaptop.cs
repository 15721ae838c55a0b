// Stand-in for bolt (Bolt.Resin3dPrinterLaptop): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterLaptop : global::Bolt.EntityBehaviour
    {
        public Resin3dPrinterLaptop(nint pointer) : base(pointer) { }
        public Resin3dPrinterLaptop() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Bolt.Resin3dPrinterBlueprint> _availableBlueprints;
        public int _currentBlueprintIndex;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsValidBlueprintForGameMode(int arg0) {  return default!; }
        public bool _isBusy;
        public global::Bolt.PrinterState _printerState;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetCurrentBlueprintIdRemotely(int arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartPrint(bool arg0) {  }
        public global::Bolt.Resin3dPrinter _connectedPrinter;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCycle3dPrints(global::UnityEngine.InputSystem.InputAction.CallbackContext arg0) {  }
    }
}
