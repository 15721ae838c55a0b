// Stand-in for Assembly-CSharp (Sons.StatSystem.StatOverride): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class StatOverride : global::Il2CppSystem.Object
    {
        public StatOverride(nint pointer) : base(pointer) { }
        public StatOverride() : base(global::System.IntPtr.Zero) { }
        public string _assignedType;
        public bool _overrideFadeRate;
        public bool _overrideRegenRate;
        public float _fadeRate;
        public float _regenRate;
        public float _regenRateMultiplier;
    }
}
