// Stand-in for FMODUnity (FMOD.RESULT): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial class RESULT : global::Il2CppSystem.Object
    {
        public RESULT(nint pointer) : base(pointer) { }
        public RESULT() : base(global::System.IntPtr.Zero) { }
        public static object OK { get; set; }
        public static object ERR_EVENT_NOTFOUND { get; set; }
        public static global::FMOD.RESULT ERR_INVALID_HANDLE { get; set; }
        public static global::FMOD.RESULT ERR_UNINITIALIZED { get; set; }
        public static global::FMOD.RESULT ERR_STUDIO_UNINITIALIZED { get; set; }
        public static global::FMOD.RESULT ERR_NOTREADY { get; set; }
    }
}
