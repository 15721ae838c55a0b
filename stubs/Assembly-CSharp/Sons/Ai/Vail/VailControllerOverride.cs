// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailControllerOverride): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailControllerOverride : global::UnityEngine.ScriptableObject
    {
        public VailControllerOverride(nint pointer) : base(pointer) { }
        public VailControllerOverride() : base(global::System.IntPtr.Zero) { }
    }
}
