// Stand-in for Assembly-CSharp (Sons.Ai.Vail.StimuliTypes.ImmediateStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail.StimuliTypes
{
    public partial class ImmediateStimuli : global::Il2CppSystem.Object
    {
        public ImmediateStimuli(nint pointer) : base(pointer) { }
        public ImmediateStimuli() : base(global::System.IntPtr.Zero) { }
    }
}
