// Stand-in for Assembly-CSharp (TheForest.Utils.SSliderOptions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SSliderOptions : global::Il2CppSystem.Object
    {
        public SSliderOptions(nint pointer) : base(pointer) { }
        public SSliderOptions() : base(global::System.IntPtr.Zero) { }
    }
}
