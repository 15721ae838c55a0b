// Stand-in for Assembly-CSharp (NetEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NetEvent : global::Il2CppSystem.Object
{
    public NetEvent(nint pointer) : base(pointer) { }
    public NetEvent() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetIdHash() {  return default!; }
    public object Id { get; set; }
    public object Read { get; set; }
    public object AllowClientRelay { get; set; }
}
