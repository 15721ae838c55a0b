// Stand-in for Assembly-CSharp (FakeInsideConstructionVolume): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FakeInsideConstructionVolume : global::UnityEngine.MonoBehaviour
{
    public FakeInsideConstructionVolume(nint pointer) : base(pointer) { }
    public FakeInsideConstructionVolume() : base(global::System.IntPtr.Zero) { }
    public bool _IsWarm_k__BackingField;
}
