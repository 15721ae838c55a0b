// Stand-in for Assembly-CSharp (Sons.World.CaveChangeActivate): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.World
{
    public partial class CaveChangeActivate : global::UnityEngine.MonoBehaviour
    {
        public CaveChangeActivate(nint pointer) : base(pointer) { }
        public CaveChangeActivate() : base(global::System.IntPtr.Zero) { }
        public object _areaFilter;
        public bool _mirror;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _enableOnEnteredLocal;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _disableOnEnteredLocal;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _enableOnExitedLocal;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _disableOnExitedLocal;
    }
}
