// Stand-in for Assembly-CSharp (ProjectileInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ProjectileInfo : global::Il2CppSystem.Object
{
    public ProjectileInfo(nint pointer) : base(pointer) { }
    public ProjectileInfo() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.LayerMask hitMask;
    public float muzzleDamage;
    public float maxSpeed;
    public float weight;
    public float diameter;
    public float dragCoefficient;
    public float precalculatedDrag;
    public float ricochetProbabilityMultiplier;
    public bool skipImpactObject;
    public bool floatsInLiquid;
    public bool ignoreInstigator;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase sourceTransform;
}
