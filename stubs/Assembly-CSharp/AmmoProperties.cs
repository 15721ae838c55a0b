// Stand-in for Assembly-CSharp (AmmoProperties): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class AmmoProperties : global::UnityEngine.MonoBehaviour
{
    public AmmoProperties(nint pointer) : base(pointer) { }
    public AmmoProperties() : base(global::System.IntPtr.Zero) { }
    public global::ProjectileInfo ProjectileInfo { get; set; }
}
