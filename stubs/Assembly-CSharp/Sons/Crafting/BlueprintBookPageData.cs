// Stand-in for Assembly-CSharp (Sons.Crafting.BlueprintBookPageData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class BlueprintBookPageData : global::UnityEngine.ScriptableObject
    {
        public BlueprintBookPageData(nint pointer) : base(pointer) { }
        public BlueprintBookPageData() : base(global::System.IntPtr.Zero) { }
    }
}
