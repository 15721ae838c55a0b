// Stand-in for Assembly-CSharp (Sons.Ai.Vail.Thought): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class Thought : global::Il2CppSystem.Object
    {
        public Thought(nint pointer) : base(pointer) { }
        public Thought() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Object _stimuliQuery;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CanRun(global::Sons.Ai.Vail.VailActor arg0, ref global::Sons.Ai.Vail.IStimuli arg1, global::Sons.Ai.Vail.StimuliQueries.ConditionSet arg2, bool arg3) {  return default!; }
        public string _stimuliQueryType;
        public string _stimuliTargetId;
        public global::ThoughtAction _action;
    }
}
