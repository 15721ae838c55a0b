// Stand-in for bolt (Bolt.ItemInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class ItemInfo : global::Il2CppSystem.Object
    {
        public ItemInfo(nint pointer) : base(pointer) { }
        public ItemInfo() : base(global::System.IntPtr.Zero) { }
    }
}
