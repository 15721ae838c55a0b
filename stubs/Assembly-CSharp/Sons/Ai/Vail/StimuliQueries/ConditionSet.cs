// Stand-in for Assembly-CSharp (Sons.Ai.Vail.StimuliQueries.ConditionSet): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail.StimuliQueries
{
    public partial class ConditionSet : global::Il2CppSystem.Object
    {
        public ConditionSet(nint pointer) : base(pointer) { }
        public ConditionSet() : base(global::System.IntPtr.Zero) { }
    }
}
