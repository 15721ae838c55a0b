// Stand-in for Assembly-CSharp (SnowHeightManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SnowHeightManager : global::UnityEngine.MonoBehaviour
{
    public SnowHeightManager(nint pointer) : base(pointer) { }
    public SnowHeightManager() : base(global::System.IntPtr.Zero) { }
    public static global::SnowHeightManager _Instance_k__BackingField;
    public global::SnowProfile _currentProfile;
}
