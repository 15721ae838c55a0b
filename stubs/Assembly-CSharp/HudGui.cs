// Stand-in for Assembly-CSharp (HudGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HudGui : global::UnityEngine.MonoBehaviour
{
    public HudGui(nint pointer) : base(pointer) { }
    public HudGui() : base(global::System.IntPtr.Zero) { }
    public static global::HudGui _instance;
    public global::PlayerTutorials _tutorials;
    public static global::HudGui Instance { get; set; }
    public global::TheForest.UI.Multiplayer.ChatBox Chatbox { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DisplayGeneralMessage(string arg0, float arg1, object arg2) {  }
}
