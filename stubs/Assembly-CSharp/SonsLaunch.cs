// Stand-in for Assembly-CSharp (SonsLaunch): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SonsLaunch : global::Il2CppSystem.Object
{
    public SonsLaunch(nint pointer) : base(pointer) { }
    public SonsLaunch() : base(global::System.IntPtr.Zero) { }
    public global::TheForest.Utils.DisableAfterDelay _titleSceneLoader;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Start() {  }
}
