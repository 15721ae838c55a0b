// Stand-in for Assembly-CSharp (Sons.Ai.Vail.Thought): only the members Dortelio calls; a thought can run when it has a stimulus; no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class Thought : global::Il2CppSystem.Object
    {
        public Thought(nint pointer) : base(pointer) { }
        public Thought() : base() { }
        public global::Il2CppSystem.Object _stimuliQuery;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CanRun(global::Sons.Ai.Vail.VailActor arg0, ref global::Sons.Ai.Vail.IStimuli arg1, global::Sons.Ai.Vail.StimuliQueries.ConditionSet arg2, bool arg3) { return arg1 != null; }
        public string _stimuliQueryType;
        public string _stimuliTargetId;
        public global::ThoughtAction _action;
    }
}
