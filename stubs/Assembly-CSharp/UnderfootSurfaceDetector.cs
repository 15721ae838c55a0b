// Stand-in for Assembly-CSharp (UnderfootSurfaceDetector): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class UnderfootSurfaceDetector : global::UnityEngine.MonoBehaviour
{
    public UnderfootSurfaceDetector(nint pointer) : base(pointer) { }
    public UnderfootSurfaceDetector() : base(global::System.IntPtr.Zero) { }

    public enum SurfaceType
    {
        None,
        Wood
    }

    /// <summary>The stand-in game has no surface tags, so every collider reads as None.</summary>
    public static SurfaceType GetSurfaceType(global::UnityEngine.Collider collider) => SurfaceType.None;
}
