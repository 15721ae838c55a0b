// Stand-in for Assembly-CSharp (LoadMenu): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LoadMenu : global::UnityEngine.MonoBehaviour
{
    public LoadMenu(nint pointer) : base(pointer) { }
    public LoadMenu() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LoadSlotActivated(object arg0, object arg1) {  }
}
