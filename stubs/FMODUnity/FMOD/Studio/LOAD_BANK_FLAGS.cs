// Stand-in for FMODUnity (FMOD.Studio.LOAD_BANK_FLAGS): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial class LOAD_BANK_FLAGS : global::Il2CppSystem.Object
    {
        public LOAD_BANK_FLAGS(nint pointer) : base(pointer) { }
        public LOAD_BANK_FLAGS() : base(global::System.IntPtr.Zero) { }
        public static object NORMAL { get; set; }
    }
}
