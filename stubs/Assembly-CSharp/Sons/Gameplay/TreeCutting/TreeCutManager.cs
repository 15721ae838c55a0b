// Stand-in for Assembly-CSharp (Sons.Gameplay.TreeCutting.TreeCutManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.TreeCutting
{
    public partial class TreeCutManager : global::UnityEngine.MonoBehaviour
    {
        public TreeCutManager(nint pointer) : base(pointer) { }
        public TreeCutManager() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _trunkFractured;
    }
}
