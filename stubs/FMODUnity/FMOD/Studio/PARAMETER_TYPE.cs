// Stand-in for FMODUnity (FMOD.Studio.PARAMETER_TYPE): the parameter kinds Dortelio reports by name.
namespace FMOD.Studio
{
    public enum PARAMETER_TYPE
    {
        GAME_CONTROLLED
    }
}
