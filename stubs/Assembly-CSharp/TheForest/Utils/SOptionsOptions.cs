// Stand-in for Assembly-CSharp (TheForest.Utils.SOptionsOptions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SOptionsOptions : global::Il2CppSystem.Object
    {
        public SOptionsOptions(nint pointer) : base(pointer) { }
        public SOptionsOptions() : base(global::System.IntPtr.Zero) { }
    }
}
