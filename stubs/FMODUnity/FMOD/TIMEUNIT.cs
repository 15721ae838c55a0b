// Stand-in for FMODUnity (FMOD.TIMEUNIT): the length units Dortelio asks for.
namespace FMOD
{
    [global::System.Flags]
    public enum TIMEUNIT : uint
    {
        MS = 0x00000001,
        PCM = 0x00000002,
        PCMBYTES = 0x00000004
    }
}
