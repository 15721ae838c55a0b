// Stand-in for Assembly-CSharp (TheForest.Utils.SScrollContainerOptions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SScrollContainerOptions : global::Il2CppSystem.Object
    {
        public SScrollContainerOptions(nint pointer) : base(pointer) { }
        public SScrollContainerOptions() : base(global::System.IntPtr.Zero) { }
    }
}
