// Stand-in for FMODUnity (FMOD.Studio.LOADING_STATE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public enum LOADING_STATE
    {
        UNLOADING,
        UNLOADED,
        LOADING,
        LOADED,
        ERROR,
    }
}
