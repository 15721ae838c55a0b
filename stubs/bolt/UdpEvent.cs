// Stand-in for bolt (UdpEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class UdpEvent : global::Il2CppSystem.Object
{
    public UdpEvent(nint pointer) : base(pointer) { }
    public UdpEvent() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Object Object1 { get; set; }
    public global::Il2CppSystem.Object Object0 { get; set; }
}
