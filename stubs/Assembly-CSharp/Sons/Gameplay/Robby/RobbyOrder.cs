// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.RobbyOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class RobbyOrder : global::Il2CppSystem.Object
    {
        public RobbyOrder(nint pointer) : base(pointer) { }
        public RobbyOrder() : base(global::System.IntPtr.Zero) { }
        public string _itemName;
        public bool _enabled;
    }
}
