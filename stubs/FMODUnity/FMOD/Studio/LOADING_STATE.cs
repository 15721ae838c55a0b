// Stand-in for FMODUnity (FMOD.Studio.LOADING_STATE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial class LOADING_STATE : global::Il2CppSystem.Object
    {
        public LOADING_STATE(nint pointer) : base(pointer) { }
        public LOADING_STATE() : base(global::System.IntPtr.Zero) { }
        public static global::FMOD.Studio.LOADING_STATE LOADED { get; set; }
    }
}
