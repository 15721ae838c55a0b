// Stand-in for Assembly-CSharp (Sons.Items.Core.PerishableItemData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class PerishableItemData : global::UnityEngine.ScriptableObject
    {
        public PerishableItemData(nint pointer) : base(pointer) { }
        public PerishableItemData() : base(global::System.IntPtr.Zero) { }
        public enum State
        {
        }
    }
}
