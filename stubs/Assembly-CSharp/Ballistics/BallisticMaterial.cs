// Stand-in for Assembly-CSharp (Ballistics.BallisticMaterial): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Ballistics
{
    public partial class BallisticMaterial : global::UnityEngine.MonoBehaviour
    {
        public BallisticMaterial(nint pointer) : base(pointer) { }
        public BallisticMaterial() : base(global::System.IntPtr.Zero) { }
        public bool doNotTriggerSpawningOfProjectileImpactObjects;
        public global::UnityEngine.MonoBehaviour impactObject;
        public float energyLossPerUnit;
        public bool stopOnImpact;
        public float spread;
        public float spreadRicochet;
        public float ricochetProbabilityMin;
        public float ricochetProbabilityMax;
        public float bounciness;
        public bool isLiquid;
    }
}
