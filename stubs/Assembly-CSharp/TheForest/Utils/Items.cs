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
        }
    }
}
