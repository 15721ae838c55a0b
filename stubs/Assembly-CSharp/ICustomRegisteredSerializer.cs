// Stand-in for Assembly-CSharp (ICustomRegisteredSerializer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ICustomRegisteredSerializer : global::Il2CppSystem.Object
{
    public ICustomRegisteredSerializer(nint pointer) : base(pointer) { }
    public ICustomRegisteredSerializer() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public string Serialize() {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Deserialize(object arg0) {  }
}
