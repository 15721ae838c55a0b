// Stand-in for Assembly-CSharp (Sons.Atmosphere.WindManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class WindManager : global::UnityEngine.MonoBehaviour
    {
        public WindManager(nint pointer) : base(pointer) { }
        public WindManager() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.MonoBehaviour> Receivers { get; set; }
    }
}
