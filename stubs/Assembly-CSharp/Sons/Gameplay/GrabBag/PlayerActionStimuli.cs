// Stand-in for Assembly-CSharp (Sons.Gameplay.GrabBag.PlayerActionStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GrabBag
{
    public partial class PlayerActionStimuli : global::UnityEngine.MonoBehaviour
    {
        public PlayerActionStimuli(nint pointer) : base(pointer) { }
        public PlayerActionStimuli() : base(global::System.IntPtr.Zero) { }
        public bool _foundNetworkId;
        public global::Bolt.NetworkId _playerNetworkId;
    }
}
