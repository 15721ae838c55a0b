// Stand-in for FMODUnity (FMOD.SOUND_TYPE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public enum SOUND_TYPE
    {
    }
}
