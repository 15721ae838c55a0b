// Stand-in for Assembly-CSharp (LastSeenStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LastSeenStimuli : global::Il2CppSystem.Object
{
    public LastSeenStimuli(nint pointer) : base(pointer) { }
    public LastSeenStimuli() : base() { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Vector3 Position() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public float TimeSinceSeen() {  return default!; }
}
