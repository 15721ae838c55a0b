// Stand-in for Assembly-CSharp (Sons.Ai.Vail.Group): only the members Dortelio calls; a thought that can run on the actor's active stimulus is run; no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class Group : global::UnityEngine.MonoBehaviour
    {
        public Group(nint pointer) : base(pointer) { }
        public Group() : base() { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TryRunThought(global::Sons.Ai.Vail.Thought arg0, global::Sons.Ai.Vail.VailActor arg1, bool arg2, bool arg3) { var stimuli = arg1._activeStimuli?._stimuli; if (arg0.CanRun(arg1, ref stimuli, null, false)) arg1.PerformAction(this, stimuli, arg0, false); }
    }
}
