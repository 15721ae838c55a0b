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
    }
}
