// Stand-in for Assembly-CSharp (Endnight.Utilities.SetTargetsActive): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Utilities
{
    public partial class SetTargetsActive : global::Il2CppSystem.Object
    {
        public SetTargetsActive(nint pointer) : base(pointer) { }
        public SetTargetsActive() : base(global::System.IntPtr.Zero) { }
        public object _targets;
        public object _triggerEvent;
        public bool _mirrorTrigger;
    }
}
