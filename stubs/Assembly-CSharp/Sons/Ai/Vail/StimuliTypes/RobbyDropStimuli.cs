// Stand-in for Assembly-CSharp (Sons.Ai.Vail.StimuliTypes.RobbyDropStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail.StimuliTypes
{
    public partial class RobbyDropStimuli : global::UnityEngine.MonoBehaviour
    {
        public RobbyDropStimuli(nint pointer) : base(pointer) { }
        public RobbyDropStimuli() : base(global::System.IntPtr.Zero) { }
        public bool _targetIsHolder;
        public float _stopMoveDistance;
        public global::UnityEngine.Component _dropTarget;
    }
}
