// Stand-in for FMODUnity (FMOD.Studio.PARAMETER_DESCRIPTION): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial class PARAMETER_DESCRIPTION : global::UnityEngine.MonoBehaviour
    {
        public PARAMETER_DESCRIPTION(nint pointer) : base(pointer) { }
        public PARAMETER_DESCRIPTION() : base(global::System.IntPtr.Zero) { }
        public object id;
        public float minimum;
        public float maximum;
        public float defaultvalue;
        public object flags;
    }
}
