// Stand-in for Assembly-CSharp (FMOD_StudioSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FMOD_StudioSystem : global::Il2CppSystem.Object
{
    public FMOD_StudioSystem(nint pointer) : base(pointer) { }
    public FMOD_StudioSystem() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::FMOD_StudioSystem arg0, bool arg1) { arg0 = default!; return default!; }
    public bool isInitialized;
    public global::FMOD.Studio.System System { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.Studio.EventDescription GetEventDescription(string arg0, bool arg1) {  return default!; }
}
