// Stand-in for Assembly-CSharp (Sons.Weapon.RangedWeapon): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class RangedWeapon : global::UnityEngine.MonoBehaviour
    {
        public RangedWeapon(nint pointer) : base(pointer) { }
        public RangedWeapon() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Weapon.RangedWeapon.Ammo _ammo;
        public int _weaponItemId;
        public bool _isLocalPlayer;
        public bool _controlledByAI;
        public global::UnityEngine.Object _weaponMods;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _itemData;
        public bool _renderableIsLoaded;
        public float lifetime;
        public float _initialRayCheckDistance;
        public bool _useVisualTransformForSpawn;
        public float _traceForwardOffset;
        public global::UnityEngine.Transform physicalSpawnPoint;
        public global::UnityEngine.Transform _projectilePhysicalSpawnPoint;
        public global::UnityEngine.Transform _projectileTransform;
        public global::UnityEngine.Transform _projectileVisualTransform;
        public global::UnityEngine.Transform _aimTransform;
        public global::UnityEngine.Transform visualSpawnPoint;
        public partial class Ammo : global::Il2CppSystem.Object
        {
            public Ammo(nint pointer) : base(pointer) { }
            public Ammo() : base(global::System.IntPtr.Zero) { }
            public int _type;
            public bool _usesInternalAmmoStorage;
            public int _maxCount;
            public int _currentCount;
            public bool _isMissingAmmoProperties;
            public global::AmmoProperties _properties;
        }
    }
}
