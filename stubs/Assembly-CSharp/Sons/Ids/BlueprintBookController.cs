// Stand-in for Assembly-CSharp (Sons.Ids.BlueprintBookController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ids
{
    public partial class BlueprintBookController : global::UnityEngine.MonoBehaviour
    {
        public BlueprintBookController(nint pointer) : base(pointer) { }
        public BlueprintBookController() : base(global::System.IntPtr.Zero) { }
        public global::BlueprintBookPages _pages;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool CheckPageIsDiscovered(global::Sons.Crafting.Structures.StructureRecipe arg0, object arg1, out bool arg2) { arg2 = default!; return default!; }
    }
}
