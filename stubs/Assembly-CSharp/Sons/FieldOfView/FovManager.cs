// Stand-in for Assembly-CSharp (Sons.FieldOfView.FovManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.FieldOfView
{
    public partial class FovManager : global::UnityEngine.MonoBehaviour
    {
        public FovManager(nint pointer) : base(pointer) { }
        public FovManager() : base(global::System.IntPtr.Zero) { }
        public int Length { get; set; }
        public global::UnityEngine.Object this[int index] { get => default!; set { } }
    }
}
