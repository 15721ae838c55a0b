// Stand-in for FMODUnity (FMOD.Studio.EventDescription): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD.Studio
{
    public partial struct EventDescription
    {
        public nint handle;
        /// <summary>
        /// Each member here only returns zero values and leaves ref arguments as they came, where
        /// FMOD fills them from the loaded event.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool isValid() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT isOneshot(out bool arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getID(ref global::Il2CppSystem.Guid arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getPath(out string arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT is3D(out bool arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT createInstance(ref global::FMOD.Studio.EventInstance arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getLength(out int arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getParameterDescriptionCount(out int arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.RESULT getParameterDescriptionByIndex(int arg0, ref global::FMOD.Studio.PARAMETER_DESCRIPTION arg1) {  return default!; }
    }
}
