// Stand-in for FMODUnity (FMOD.ATTRIBUTES_3D): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial struct ATTRIBUTES_3D
    {
        public global::FMOD.VECTOR position;
        public global::FMOD.VECTOR velocity;
        public global::FMOD.VECTOR forward;
        public global::FMOD.VECTOR up;
    }
}
