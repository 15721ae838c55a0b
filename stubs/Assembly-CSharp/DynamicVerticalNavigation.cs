// Stand-in for Assembly-CSharp (DynamicVerticalNavigation): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DynamicVerticalNavigation : global::Il2CppSystem.Object
{
    public DynamicVerticalNavigation(nint pointer) : base(pointer) { }
    public DynamicVerticalNavigation() : base(global::System.IntPtr.Zero) { }
}
