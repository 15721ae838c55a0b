// Stand-in for FMODUnity (FMOD.SOUND_FORMAT): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public enum SOUND_FORMAT
    {
        PCM8,
        PCM16,
        PCM24,
        PCM32,
        PCMFLOAT,
    }
}
