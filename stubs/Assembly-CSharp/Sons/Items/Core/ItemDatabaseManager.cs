// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemDatabaseManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemDatabaseManager : global::Il2CppSystem.Object
    {
        public ItemDatabaseManager(nint pointer) : base(pointer) { }
        public ItemDatabaseManager() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Items.Core.ItemData ItemById(int arg0) {  return default!; }
        public static global::Sons.Items.Core.ItemDatabase _instance;
        public static global::Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Items.Core.ItemData> _itemsCache;
        public static global::Il2CppSystem.Collections.Generic.List<global::Sons.Items.Core.WeaponMod> WeaponMods { get; set; }
    }
}
