// Stand-in for FMODUnity (FMOD.OPENSTATE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public enum OPENSTATE
    {
        ERROR,
        READY,
    }
}
