// Stand-in for FMODUnity (FMOD.VECTOR): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }
}
