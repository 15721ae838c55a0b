// Stand-in for FMODUnity (FMOD.Studio.LOAD_BANK_FLAGS): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public enum LOAD_BANK_FLAGS
    {
        NORMAL,
    }
}
