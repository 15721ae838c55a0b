// Stand-in for Assembly-CSharp (Sons.StatSystem.StatProjectSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class StatProjectSettings : global::UnityEngine.ScriptableObject
    {
        public StatProjectSettings(nint pointer) : base(pointer) { }
        public StatProjectSettings() : base(global::System.IntPtr.Zero) { }
        public static global::Sons.StatSystem.StatProjectSettings _instance;
        public static bool _initialized;
    }
}
