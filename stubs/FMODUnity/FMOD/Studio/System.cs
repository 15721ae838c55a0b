// Stand-in for FMODUnity (FMOD.Studio.System): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial struct System
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool isValid() {  return default!; }
        public nint handle;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT loadBankFile(string arg0, object arg1, out global::FMOD.Studio.Bank arg2) { arg2 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getCoreSystem(out global::FMOD.System arg0) { arg0 = default!; return default!; }
    }
}
