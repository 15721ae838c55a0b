// Stand-in for Assembly-CSharp (Sons.Loading): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons
{
    public partial class Loading : global::Il2CppSystem.Object
    {
        public Loading(nint pointer) : base(pointer) { }
        public Loading() : base(global::System.IntPtr.Zero) { }
        public partial class SonsSceneManager : global::Il2CppSystem.Object
        {
            public SonsSceneManager(nint pointer) : base(pointer) { }
            public SonsSceneManager() : base(global::System.IntPtr.Zero) { }
            public static string OptionsMenuSceneName { get; set; }
        }
    }
}
