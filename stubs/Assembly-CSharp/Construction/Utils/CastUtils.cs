// Stand-in for Assembly-CSharp (Construction.Utils.CastUtils): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction.Utils
{
    public partial class CastUtils : global::Il2CppSystem.Object
    {
        public CastUtils(nint pointer) : base(pointer) { }
        public CastUtils() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryFindSupportFromHits(int arg0, global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::UnityEngine.RaycastHit> arg1, out int arg2, object arg3, global::UnityEngine.Ray arg4, object arg5) { arg2 = default!; return default!; }
        public enum Filters
        {
        }
    }
}
