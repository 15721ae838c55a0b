// Stand-in for Assembly-CSharp (TheForest.Utils.SettingsUiHeader): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SettingsUiHeader : global::Il2CppSystem.Object
    {
        public SettingsUiHeader(nint pointer) : base(pointer) { }
        public SettingsUiHeader() : base(global::System.IntPtr.Zero) { }
    }
}
