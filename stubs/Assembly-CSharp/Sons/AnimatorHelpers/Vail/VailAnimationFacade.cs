// Stand-in for Assembly-CSharp (Sons.AnimatorHelpers.Vail.VailAnimationFacade): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.AnimatorHelpers.Vail
{
    public partial class VailAnimationFacade : global::Il2CppSystem.Object
    {
        public VailAnimationFacade(nint pointer) : base(pointer) { }
        public VailAnimationFacade() : base(global::System.IntPtr.Zero) { }
    }
}
