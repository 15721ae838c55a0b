// Stand-in for FMODUnity (FMOD.MODE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public enum MODE
    {
        LOOP_OFF,
        _2D,
        CREATESAMPLE,
        ACCURATETIME,
        NONBLOCKING,
    }
}
