// Stand-in for Assembly-CSharp (MeleeImpactData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class MeleeImpactData : global::Il2CppSystem.Object
{
    public MeleeImpactData(nint pointer) : base(pointer) { }
    public MeleeImpactData() : base(global::System.IntPtr.Zero) { }
    public float _originalRawDamage;
    public float _remainingRawDamage;
    public float _accumulatedDamage;
    public int _uniqueId;
    public global::Sons.Items.Core.ArrowUpgradeItemData.Type _type;
    public bool _isDemonic;
    public global::UnityEngine.Vector3 _center;
    public global::UnityEngine.Vector3 _velocity;
    public global::UnityEngine.Vector3 _impactEffectVelocity;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _statusEffects;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _sender;
    public global::Sons.Items.Core.MeleeWeaponData _meleeWeaponData;
}
