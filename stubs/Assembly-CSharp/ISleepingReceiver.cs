// Stand-in for Assembly-CSharp (ISleepingReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ISleepingReceiver : global::Il2CppSystem.Object
{
    public ISleepingReceiver(nint pointer) : base(pointer) { }
    public ISleepingReceiver() : base(global::System.IntPtr.Zero) { }
}
