// Stand-in for Assembly-CSharp (WorkSchedulerBatch): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorkSchedulerBatch : global::Il2CppSystem.Object
{
    public WorkSchedulerBatch(nint pointer) : base(pointer) { }
    public WorkSchedulerBatch() : base(global::System.IntPtr.Zero) { }
}
