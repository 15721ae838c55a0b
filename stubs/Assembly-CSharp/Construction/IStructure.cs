// Stand-in for Assembly-CSharp (Construction.IStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class IStructure : global::Il2CppSystem.Object
    {
        public IStructure(nint pointer) : base(pointer) { }
        public IStructure() : base(global::System.IntPtr.Zero) { }
    }
}
