// Stand-in for Assembly-CSharp (NetworkTimeOfDay): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NetworkTimeOfDay : global::Il2CppSystem.Object
{
    public NetworkTimeOfDay(nint pointer) : base(pointer) { }
    public NetworkTimeOfDay() : base(global::System.IntPtr.Zero) { }
}
