// Stand-in for Assembly-CSharp (TheForest.Utils.SettingsUiIgnore): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SettingsUiIgnore : global::Il2CppSystem.Object
    {
        public SettingsUiIgnore(nint pointer) : base(pointer) { }
        public SettingsUiIgnore() : base(global::System.IntPtr.Zero) { }
    }
}
