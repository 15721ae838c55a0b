// Stand-in for Assembly-CSharp (PhysicsSfxData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PhysicsSfxData : global::Il2CppSystem.Object
{
    public PhysicsSfxData(nint pointer) : base(pointer) { }
    public PhysicsSfxData() : base(global::System.IntPtr.Zero) { }
    public string _woodImpact;
    public string _subtleImpact;
    public global::UnityEngine.LayerMask _subtleImpactSfxLayerMask;
}
