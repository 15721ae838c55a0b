// Stand-in for Assembly-CSharp (Sons.Inventory.Structures.INestingParentProvider): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory.Structures
{
    public partial class INestingParentProvider : global::Il2CppSystem.Object
    {
        public INestingParentProvider(nint pointer) : base(pointer) { }
        public INestingParentProvider() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Transform GetParentTransform() {  return default!; }
    }
}
