// Stand-in for Assembly-CSharp (TheForest.UI.Multiplayer.ChatBox): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.UI.Multiplayer
{
    public partial class ChatBox : global::UnityEngine.MonoBehaviour
    {
        public ChatBox(nint pointer) : base(pointer) { }
        public ChatBox() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddLine(object arg0, string arg1, bool arg2) {  }
        public global::Il2CppSystem.Collections.Generic.Dictionary<global::Bolt.NetworkId, global::TheForest.UI.Multiplayer.ChatBox.Player> _players;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SendLine(string arg0) {  }
        public partial class Player : global::Il2CppSystem.Object
        {
            public Player(nint pointer) : base(pointer) { }
            public Player() : base(global::System.IntPtr.Zero) { }
            public string _name;
            public global::UnityEngine.Color _color;
        }
    }
}
