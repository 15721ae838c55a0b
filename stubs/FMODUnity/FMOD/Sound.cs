// Stand-in for FMODUnity (FMOD.Sound): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial struct Sound
    {
        public nint handle;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool hasHandle() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getOpenState(ref global::FMOD.OPENSTATE arg0, ref uint arg1, ref bool arg2, ref bool arg3) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getFormat(ref global::FMOD.SOUND_TYPE arg0, ref global::FMOD.SOUND_FORMAT arg1, ref int arg2, ref int arg3) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getDefaults(out float arg0, out object arg1) { arg0 = default!; arg1 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getLength(out uint arg0, global::FMOD.TIMEUNIT arg1) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT @lock(int arg0, uint arg1, out nint arg2, out nint arg3, out uint arg4, out uint arg5) { arg2 = default!; arg3 = default!; arg4 = default!; arg5 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT unlock(nint arg0, nint arg1, uint arg2, uint arg3) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT release() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void clearHandle() {  }
    }
}
