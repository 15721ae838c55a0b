// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RunningRobbyOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RunningRobbyOrder : global::Il2CppSystem.Object
    {
        public RunningRobbyOrder(nint pointer) : base(pointer) { }
        public RunningRobbyOrder() : base(global::System.IntPtr.Zero) { }
        public float _startTime;
        public bool _receivedCompleted;
        public object _dropLocationType;
    }
}
