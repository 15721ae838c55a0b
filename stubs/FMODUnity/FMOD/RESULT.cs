// Stand-in for FMODUnity (FMOD.RESULT): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_EVENT_NOTFOUND,
        ERR_INVALID_HANDLE,
        ERR_UNINITIALIZED,
        ERR_STUDIO_UNINITIALIZED,
        ERR_NOTREADY,
        ERR_FILE_NOTFOUND,
        ERR_FORMAT,
    }
}
