// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RobbyGetOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RobbyGetOrder : global::Il2CppSystem.Object
    {
        public RobbyGetOrder(nint pointer) : base(pointer) { }
        public RobbyGetOrder() : base(global::System.IntPtr.Zero) { }
        public string _itemName;
        public bool _restartAfterExpire;
        public global::Sons.Ai.Vail.VailControllerOverride _controllerOverride;
    }
}
