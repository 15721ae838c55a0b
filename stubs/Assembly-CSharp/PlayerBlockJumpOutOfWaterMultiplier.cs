// Stand-in for Assembly-CSharp (PlayerBlockJumpOutOfWaterMultiplier): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerBlockJumpOutOfWaterMultiplier : global::UnityEngine.MonoBehaviour
{
    public PlayerBlockJumpOutOfWaterMultiplier(nint pointer) : base(pointer) { }
    public PlayerBlockJumpOutOfWaterMultiplier() : base(global::System.IntPtr.Zero) { }
}
