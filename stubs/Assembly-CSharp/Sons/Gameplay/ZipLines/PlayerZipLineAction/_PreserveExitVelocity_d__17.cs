// Stand-in for Assembly-CSharp (Sons.Gameplay.ZipLines.PlayerZipLineAction._PreserveExitVelocity_d__17): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.ZipLines.PlayerZipLineAction
{
    public partial class _PreserveExitVelocity_d__17 : global::Il2CppSystem.Object
    {
        public _PreserveExitVelocity_d__17(nint pointer) : base(pointer) { }
        public _PreserveExitVelocity_d__17() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __4__this;
    }
}
