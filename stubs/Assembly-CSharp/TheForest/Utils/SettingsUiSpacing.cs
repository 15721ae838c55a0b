// Stand-in for Assembly-CSharp (TheForest.Utils.SettingsUiSpacing): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SettingsUiSpacing : global::Il2CppSystem.Object
    {
        public SettingsUiSpacing(nint pointer) : base(pointer) { }
        public SettingsUiSpacing() : base(global::System.IntPtr.Zero) { }
    }
}
