// Stand-in for Assembly-CSharp (WorkScheduler): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorkScheduler : global::Il2CppSystem.Object
{
    public WorkScheduler(nint pointer) : base(pointer) { }
    public WorkScheduler() : base(global::System.IntPtr.Zero) { }
    public static bool _instance;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ProcessArea(global::UnityEngine.Vector3 arg0, long arg1, bool arg2, bool arg3) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ProcessDormantCalls(global::Il2CppSystem.Collections.Generic.HashSet<global::WorkSchedulerBatch> arg0) {  }
}
