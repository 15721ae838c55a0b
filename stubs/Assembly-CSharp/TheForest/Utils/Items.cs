// Stand-in for Assembly-CSharp (TheForest.Utils.Items): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class Items : global::Il2CppSystem.Object
    {
        public Items(nint pointer) : base(pointer) { }
        public Items() : base(global::System.IntPtr.Zero) { }
        public partial class ItemAnimatorHashHelper : global::Il2CppSystem.Object
        {
            public ItemAnimatorHashHelper(nint pointer) : base(pointer) { }
            public ItemAnimatorHashHelper() : base(global::System.IntPtr.Zero) { }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object ApplyAnimVars(global::Sons.Items.Core.ItemData arg0, bool arg1, global::UnityEngine.Animator arg2, object arg3) {  return default!; }
            public static global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> _hashes;
        }
    }
}
