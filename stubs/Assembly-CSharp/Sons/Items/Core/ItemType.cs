// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemType : global::Il2CppSystem.Object
    {
        public ItemType(nint pointer) : base(pointer) { }
        public ItemType() : base(global::System.IntPtr.Zero) { }
        public static global::Sons.Items.Core.ItemData.Types edible = global::Sons.Items.Core.ItemData.Types.Edible;
    }
}
