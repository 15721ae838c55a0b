// Stand-in for Assembly-CSharp (HeldScrewStructureProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HeldScrewStructureProxy : global::UnityEngine.MonoBehaviour
{
    public HeldScrewStructureProxy(nint pointer) : base(pointer) { }
    public HeldScrewStructureProxy() : base(global::System.IntPtr.Zero) { }
    public global::BoltEntity entity;
    public global::IPlayerHeldScrewStructure state;
    public global::HeldScrewStructure _heldScrewStructure;
}
