// Stand-in for Assembly-CSharp (TheForest.Utils.SToggleOptions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SToggleOptions : global::Il2CppSystem.Object
    {
        public SToggleOptions(nint pointer) : base(pointer) { }
        public SToggleOptions() : base(global::System.IntPtr.Zero) { }
    }
}
