// Stand-in for Assembly-CSharp (Sons.Animation.Mae.MaeSequence): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation.Mae
{
    public partial class MaeSequence : global::UnityEngine.MonoBehaviour
    {
        public MaeSequence(nint pointer) : base(pointer) { }
        public MaeSequence() : base() { }
        public global::IMaeAnimator _target;
        public bool _InUse_k__BackingField;
        public bool _ended;
        public bool _interrupted;
        public bool _failed;
        public int? _current;
    }
}
