// Stand-in for Assembly-CSharp (PlayerJumpOutOfWaterDetection): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerJumpOutOfWaterDetection : global::UnityEngine.MonoBehaviour
{
    public PlayerJumpOutOfWaterDetection(nint pointer) : base(pointer) { }
    public PlayerJumpOutOfWaterDetection() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Collider _collider;
    public float _angleThreshold;
}
