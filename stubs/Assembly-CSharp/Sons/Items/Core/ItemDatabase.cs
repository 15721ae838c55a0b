// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemDatabase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemDatabase : global::UnityEngine.MonoBehaviour
    {
        public ItemDatabase(nint pointer) : base(pointer) { }
        public ItemDatabase() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Items.Core.StatRecipeDatabase _statRecipesData;
    }
}
