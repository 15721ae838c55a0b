// Stand-in for FMODUnity (FMOD.Studio.PLAYBACK_STATE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public enum PLAYBACK_STATE
    {
        STOPPED,
    }
}
