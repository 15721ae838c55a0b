// Stand-in for Assembly-CSharp (Endnight.Utilities.SetTargetsActive): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Utilities
{
    public partial class SetTargetsActive : global::UnityEngine.MonoBehaviour
    {
        public SetTargetsActive(nint pointer) : base(pointer) { }
        public SetTargetsActive() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _targets;
        public global::Endnight.Utilities.SetTargetsActive.Events _triggerEvent;
        public bool _mirrorTrigger;
    }
}
