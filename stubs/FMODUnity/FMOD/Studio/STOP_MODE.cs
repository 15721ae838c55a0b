// Stand-in for FMODUnity (FMOD.Studio.STOP_MODE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial class STOP_MODE : global::Il2CppSystem.Object
    {
        public STOP_MODE(nint pointer) : base(pointer) { }
        public STOP_MODE() : base(global::System.IntPtr.Zero) { }
        public static object ALLOWFADEOUT { get; set; }
        public static object IMMEDIATE { get; set; }
    }
}
