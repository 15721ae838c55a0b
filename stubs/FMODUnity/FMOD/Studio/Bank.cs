// Stand-in for FMODUnity (FMOD.Studio.Bank): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial struct Bank
    {
        public nint handle;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getEventList(out global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::FMOD.Studio.EventDescription> arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT loadSampleData() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getSampleLoadingState(ref global::FMOD.Studio.LOADING_STATE arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool isValid() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT unloadSampleData() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getLoadingState(ref global::FMOD.Studio.LOADING_STATE arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT unload() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getEventCount(out int arg0) { arg0 = default!; return default!; }
    }
}
