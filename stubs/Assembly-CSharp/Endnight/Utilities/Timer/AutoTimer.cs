// Stand-in for Assembly-CSharp (Endnight.Utilities.Timer.AutoTimer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Utilities.Timer
{
    public partial class AutoTimer : global::Il2CppSystem.Object
    {
        public AutoTimer(nint pointer) : base(pointer) { }
        public AutoTimer() : base(global::System.IntPtr.Zero) { }
        public float _interval;
        public bool _stopped;
        public float _start;
        public bool _runFinishedEvent;
        public object OnFinished { get; set; }
    }
}
