// Stand-in for FMODUnity (FMOD.Studio.PARAMETER_ID): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial struct PARAMETER_ID
    {
        public uint data1;
        public uint data2;
    }
}
