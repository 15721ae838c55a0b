// Stand-in for Assembly-CSharp (TheForest.Utils.SColorWheelOptions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class SColorWheelOptions : global::Il2CppSystem.Object
    {
        public SColorWheelOptions(nint pointer) : base(pointer) { }
        public SColorWheelOptions() : base(global::System.IntPtr.Zero) { }
    }
}
