// Stand-in for Assembly-CSharp (TheForest.Utils.ImportOptions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class ImportOptions : global::Il2CppSystem.Object
    {
        public ImportOptions(nint pointer) : base(pointer) { }
        public ImportOptions() : base(global::System.IntPtr.Zero) { }
    }
}
