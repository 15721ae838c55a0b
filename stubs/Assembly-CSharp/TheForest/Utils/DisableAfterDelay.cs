// Stand-in for Assembly-CSharp (TheForest.Utils.DisableAfterDelay): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class DisableAfterDelay : global::Il2CppSystem.Object
    {
        public DisableAfterDelay(nint pointer) : base(pointer) { }
        public DisableAfterDelay() : base(global::System.IntPtr.Zero) { }
        public float _delay;
    }
}
