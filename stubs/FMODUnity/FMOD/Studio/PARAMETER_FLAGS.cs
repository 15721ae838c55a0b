// Stand-in for FMODUnity (FMOD.Studio.PARAMETER_FLAGS): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial class PARAMETER_FLAGS : global::Il2CppSystem.Object
    {
        public PARAMETER_FLAGS(nint pointer) : base(pointer) { }
        public PARAMETER_FLAGS() : base(global::System.IntPtr.Zero) { }
        public static object READONLY { get; set; }
        public static object AUTOMATIC { get; set; }
        public static object GLOBAL { get; set; }
    }
}
