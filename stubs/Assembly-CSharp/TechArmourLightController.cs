// Stand-in for Assembly-CSharp (TechArmourLightController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TechArmourLightController : global::Il2CppSystem.Object
{
    public TechArmourLightController(nint pointer) : base(pointer) { }
    public TechArmourLightController() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnableLights(bool arg0) {  }
}
