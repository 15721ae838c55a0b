// Stand-in for Assembly-CSharp (Sons.Ai.Vail.IStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class IStimuli : global::Il2CppSystem.Object
    {
        public IStimuli(nint pointer) : base(pointer) { }
        public IStimuli() : base(global::System.IntPtr.Zero) { }
    }
}
