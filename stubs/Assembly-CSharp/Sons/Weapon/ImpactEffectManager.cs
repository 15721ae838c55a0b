// Stand-in for Assembly-CSharp (Sons.Weapon.ImpactEffectManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class ImpactEffectManager : global::Il2CppSystem.Object
    {
        public ImpactEffectManager(nint pointer) : base(pointer) { }
        public ImpactEffectManager() : base(global::System.IntPtr.Zero) { }
        public static global::Sons.Weapon.ImpactEffectManager _instance;
        public float _maxActiveDistance;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Weapon.ImpactEffectManager.ParticleTypeDefinition> _particleTypeDefinitions;
        public partial class ParticleTypeDefinition : global::Il2CppSystem.Object
        {
            public ParticleTypeDefinition(nint pointer) : base(pointer) { }
            public ParticleTypeDefinition() : base(global::System.IntPtr.Zero) { }
            public object _type;
            public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.GameObject> _prefabs;
        }
    }
}
