// Stand-in for Assembly-CSharp (NetworkProperty_Trigger): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NetworkProperty_Trigger : global::Il2CppSystem.Object
{
    public NetworkProperty_Trigger(nint pointer) : base(pointer) { }
    public NetworkProperty_Trigger() : base(global::System.IntPtr.Zero) { }
    public string PropertyName { get; set; }
    public int OffsetProperties { get; set; }
    public int OffsetStorage { get; set; }
}
