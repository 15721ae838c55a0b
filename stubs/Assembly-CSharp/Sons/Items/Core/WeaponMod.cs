// Stand-in for Assembly-CSharp (Sons.Items.Core.WeaponMod): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class WeaponMod : global::UnityEngine.MonoBehaviour
    {
        public WeaponMod(nint pointer) : base(pointer) { }
        public WeaponMod() : base(global::System.IntPtr.Zero) { }
        public int ModItemId { get; set; }
        public int Id { get; set; }
        public object AttachesToSlot { get; set; }
        public object RequiredSlot { get; set; }
    }
}
