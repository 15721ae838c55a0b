// Stand-in for Assembly-CSharp (FMOD_StudioSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FMOD_StudioSystem : global::Il2CppSystem.Object
{
    public FMOD_StudioSystem(nint pointer) : base(pointer) { }
    /// <summary>The studio system the game creates; the first one made is the instance.</summary>
    public FMOD_StudioSystem() : base() { _instance ??= this; }
    private static global::FMOD_StudioSystem _instance;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::FMOD_StudioSystem arg0, bool arg1) { arg0 = _instance; return arg0 != null; }
    public bool isInitialized;
    public global::FMOD.Studio.System System { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::FMOD.Studio.EventDescription GetEventDescription(string arg0, bool arg1) {  return default!; }
}
