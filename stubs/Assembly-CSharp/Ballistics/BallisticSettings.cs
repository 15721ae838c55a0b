// Stand-in for Assembly-CSharp (Ballistics.BallisticSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Ballistics
{
    public partial class BallisticSettings : global::UnityEngine.MonoBehaviour
    {
        public BallisticSettings(nint pointer) : base(pointer) { }
        public BallisticSettings() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.QueryTriggerInteraction TriggerInteraction { get; set; }
        public bool BallisticMaterials { get; set; }
        public global::Ballistics.BallisticMaterial DefaultBallisticMaterial { get; set; }
        public float MaximumDeltaTime { get; set; }
        public bool BulletDrop { get; set; }
        public bool BulletDrag { get; set; }
        public global::FMOD.VECTOR WindVelocity { get; set; }
        public float AirDensity { get; set; }
    }
}
