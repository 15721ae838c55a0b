// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.SurvivalSetting): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class SurvivalSetting : global::Il2CppSystem.Object
    {
        public SurvivalSetting(nint pointer) : base(pointer) { }
        public SurvivalSetting() : base(global::System.IntPtr.Zero) { }
        public int _intValue;
        public partial class Hard : global::Il2CppSystem.Object
        {
            public Hard(nint pointer) : base(pointer) { }
            public Hard() : base(global::System.IntPtr.Zero) { }
            public static int _intValue;
        }
        public partial class Normal : global::Il2CppSystem.Object
        {
            public Normal(nint pointer) : base(pointer) { }
            public Normal() : base(global::System.IntPtr.Zero) { }
            public static int _intValue;
            public global::UnityEngine.Texture2D background;
        }
        public partial class Off : global::Il2CppSystem.Object
        {
            public Off(nint pointer) : base(pointer) { }
            public Off() : base(global::System.IntPtr.Zero) { }
            public static int _intValue;
        }
    }
}
