// Stand-in for Assembly-CSharp (Sons.Ai.Vail.StimuliTypes.PlayerStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail.StimuliTypes
{
    public partial class PlayerStimuli : global::UnityEngine.MonoBehaviour
    {
        public PlayerStimuli(nint pointer) : base(pointer) { }
        public PlayerStimuli() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetAlive(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetDowned(bool arg0) {  return default!; }
        public global::UnityEngine.GameObject _playerAimStimuli;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object DisableAimStimuli() {  return default!; }
        public bool _localPlayer;
        public global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli.Flags _stimuliFlags;
        public enum Flags
        {
            bits,
        }
    }
}
