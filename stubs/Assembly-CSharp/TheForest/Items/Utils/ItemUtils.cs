// Stand-in for Assembly-CSharp (TheForest.Items.Utils.ItemUtils): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Items.Utils
{
    public partial class ItemUtils : global::Il2CppSystem.Object
    {
        public ItemUtils(nint pointer) : base(pointer) { }
        public ItemUtils() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool IsValidForCurrentGameMode(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object ApplyEffectsToPlayerStats(global::Sons.Items.Core.StatEffect arg0, bool arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::UnityEngine.GameObject SpawnItemPickup(global::Sons.Items.Core.ItemData arg0, global::UnityEngine.Vector3 arg1, global::UnityEngine.Quaternion arg2, global::UnityEngine.Vector3 arg3, bool arg4, bool arg5, bool arg6, bool arg7, global::Sons.Inventory.ItemInstance arg8, object arg9, int arg10, global::Il2CppSystem.Nullable<global::UnityEngine.Vector3> arg11, global::Il2CppSystem.Nullable<global::UnityEngine.Vector3> arg12, bool arg13, bool arg14) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::UnityEngine.GameObject SpawnItemPickup(global::UnityEngine.Object arg0, global::UnityEngine.Vector3 arg1, global::UnityEngine.Quaternion arg2, global::UnityEngine.Vector3 arg3, bool arg4, bool arg5, bool arg6, bool arg7, global::Sons.Inventory.ItemInstance arg8, object arg9, int arg10, global::Il2CppSystem.Nullable<global::UnityEngine.Vector3> arg11, global::Il2CppSystem.Nullable<global::UnityEngine.Vector3> arg12, bool arg13, bool arg14) {  return default!; }
    }
}
