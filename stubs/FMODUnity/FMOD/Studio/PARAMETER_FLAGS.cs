// Stand-in for FMODUnity (FMOD.Studio.PARAMETER_FLAGS): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public enum PARAMETER_FLAGS
    {
        READONLY,
        AUTOMATIC,
        GLOBAL,
    }
}
