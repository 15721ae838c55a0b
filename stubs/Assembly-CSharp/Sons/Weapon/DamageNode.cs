// Stand-in for Assembly-CSharp (Sons.Weapon.DamageNode): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class DamageNode : global::Sons.Weapon.DamageCallbackMono
    {
        public DamageNode(nint pointer) : base(pointer) { }
        public DamageNode() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Weapon.DamageNodeMap _nodeMap;
        public string _name;
        public global::UnityEngine.Object _collider;
        public global::UnityEngine.Object _parentDamageNode;
        public global::UnityEngine.Object _childDamageNode;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _dismemberImpactReceivers;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _teamStimuliType;
        /// <summary>
        /// This is a plain managed field in this stub. Il2CppInterop exposes game fields as
        /// properties over native memory, so a write here changes no game object.
        /// </summary>
        public float _damageMultiplierProjectile;
        public float _damageMultiplierBlunt;
        public float _damageMultiplierSharp;
        public float _damageMultiplierBlocking;
        public float _damageAbsorptionAmount;
        public bool _useBreak;
        public float _breakAmount;
        public float _currentAppliedNodeDamage;
        public bool _takeDamageAfterBreak;
        public bool _updateImpactDamage;
        public bool _isBroken;
        public bool _isDodging;
        public bool _isParrying;
        public bool _isArmour;
        public bool _canBlock;
        public bool _isBlocking;
        public bool _verifyBlockDirection;
        public bool _useTeamDamage;
        public float _teamDamageMultiplier;
        public int _lastImpactId;
        public float _lastImpactTime;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnImpact(global::IImpactSender arg0, global::IImpactData arg1) {  }
    }
}
