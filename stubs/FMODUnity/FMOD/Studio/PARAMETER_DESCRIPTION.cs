// Stand-in for FMODUnity (FMOD.Studio.PARAMETER_DESCRIPTION): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial struct PARAMETER_DESCRIPTION
    {
        public global::FMOD.Studio.PARAMETER_ID id;
        public float minimum;
        public float maximum;
        public float defaultvalue;
        public global::FMOD.Studio.PARAMETER_FLAGS flags;
        public string name;
        public global::FMOD.Studio.PARAMETER_TYPE type;
    }
}
