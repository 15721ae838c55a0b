// Stand-in for Assembly-CSharp (Sons.StatSystem.Player.ThrownLogDamage): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem.Player
{
    public partial class ThrownLogDamage : global::UnityEngine.MonoBehaviour
    {
        public ThrownLogDamage(nint pointer) : base(pointer) { }
        public ThrownLogDamage() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetSourceStimuli(global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli arg0) {  }
        public global::Il2CppSystem.Object _sourceStimuli;
    }
}
