// Stand-in for Assembly-CSharp (TheForest.Utils.SettingsUiInclude): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SettingsUiInclude : global::Il2CppSystem.Object
    {
        public SettingsUiInclude(nint pointer) : base(pointer) { }
        public SettingsUiInclude() : base(global::System.IntPtr.Zero) { }
    }
}
