// Stand-in for Assembly-CSharp (WorkScheduler): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorkScheduler : global::Il2CppSystem.Object
{
    public WorkScheduler(nint pointer) : base(pointer) { }
    public WorkScheduler() : base(global::System.IntPtr.Zero) { }
    public static object ProcessArea { get; set; }
    public static object ProcessDormantCalls { get; set; }
    public static bool _instance;
}
