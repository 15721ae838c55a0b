// Stand-in for Assembly-CSharp (LocalizeStringEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LocalizeStringEvent : global::Il2CppSystem.Object
{
    public LocalizeStringEvent(nint pointer) : base(pointer) { }
    public LocalizeStringEvent() : base(global::System.IntPtr.Zero) { }
}
