// Stand-in for Assembly-CSharp (Sons.Wearable.Race.PlayerRaceSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Wearable.Race
{
    public partial class PlayerRaceSystem : global::UnityEngine.MonoBehaviour
    {
        public PlayerRaceSystem(nint pointer) : base(pointer) { }
        public PlayerRaceSystem() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Transform _animationRoot;
        public int _modelCountToApply;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetExpressionBlendsStartIndex() {  return default!; }
        public global::UnityEngine.GameObject _head;
        public global::UnityEngine.GameObject _arms;
    }
}
