// Stand-in for Assembly-CSharp (IAutoFoundationExtendTriggersProvider): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IAutoFoundationExtendTriggersProvider : global::Il2CppSystem.Object
{
    public IAutoFoundationExtendTriggersProvider(nint pointer) : base(pointer) { }
    public IAutoFoundationExtendTriggersProvider() : base(global::System.IntPtr.Zero) { }
}
