// Stand-in for FMODUnity (FMOD.System): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial struct System
    {
        public nint handle;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT createSound(string arg0, object arg1, out global::FMOD.Sound arg2) { arg2 = default!; return default!; }
    }
}
