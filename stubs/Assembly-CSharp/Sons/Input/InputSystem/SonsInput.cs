// Stand-in for Assembly-CSharp (Sons.Input.InputSystem.SonsInput): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input.InputSystem
{
    public partial class SonsInput : global::Il2CppSystem.Object
    {
        public SonsInput(nint pointer) : base(pointer) { }
        public SonsInput() : base(global::System.IntPtr.Zero) { }
    }
}
