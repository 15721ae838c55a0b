// Stand-in for Assembly-CSharp (IImpactSender): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IImpactSender : global::Il2CppSystem.Object
{
    public IImpactSender(nint pointer) : base(pointer) { }
    public IImpactSender() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Transform GetRootTransform() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.MonoBehaviour GetSourceStimuli() {  return default!; }
}
