// Stand-in for Assembly-CSharp (NamedIntDataBoltExtensions): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NamedIntDataBoltExtensions : global::Il2CppSystem.Object
{
    public NamedIntDataBoltExtensions(nint pointer) : base(pointer) { }
    public NamedIntDataBoltExtensions() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateInBoltNetwork(global::NamedIntData arg0, bool arg1) {  }
}
