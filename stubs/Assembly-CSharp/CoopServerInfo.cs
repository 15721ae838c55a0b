// Stand-in for Assembly-CSharp (CoopServerInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopServerInfo : global::UnityEngine.MonoBehaviour
{
    public CoopServerInfo(nint pointer) : base(pointer) { }
    public CoopServerInfo() : base(global::System.IntPtr.Zero) { }
    public static global::CoopServerInfo _instance;
    public global::BoltEntity entity;
    public global::ICoopServerInfo state;
}
