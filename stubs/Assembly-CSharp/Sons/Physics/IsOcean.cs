// Stand-in for Assembly-CSharp (Sons.Physics.IsOcean): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Physics
{
    public partial class IsOcean : global::UnityEngine.MonoBehaviour
    {
        public IsOcean(nint pointer) : base(pointer) { }
        public IsOcean() : base(global::System.IntPtr.Zero) { }
    }
}
