// Stand-in for Assembly-CSharp (TheForest.Utils.SettingsUiMode): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SettingsUiMode : global::Il2CppSystem.Object
    {
        public SettingsUiMode(nint pointer) : base(pointer) { }
        public SettingsUiMode() : base(global::System.IntPtr.Zero) { }
        public partial class ESettingsUiMode : global::Il2CppSystem.Object
        {
            public ESettingsUiMode(nint pointer) : base(pointer) { }
            public ESettingsUiMode() : base(global::System.IntPtr.Zero) { }
            public static object Blacklist { get; set; }
        }
    }
}
