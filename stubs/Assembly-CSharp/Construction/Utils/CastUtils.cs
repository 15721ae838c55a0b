// Stand-in for Assembly-CSharp (Construction.Utils.CastUtils): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction.Utils
{
    public partial class CastUtils : global::Il2CppSystem.Object
    {
        public CastUtils(nint pointer) : base(pointer) { }
        public CastUtils() : base(global::System.IntPtr.Zero) { }
    }
}
