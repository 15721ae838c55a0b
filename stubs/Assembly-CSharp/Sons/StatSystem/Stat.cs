// Stand-in for Assembly-CSharp (Sons.StatSystem.Stat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class Stat : global::Il2CppSystem.Object
    {
        public Stat(nint pointer) : base(pointer) { }
        public Stat() : base(global::System.IntPtr.Zero) { }
        public float _currentValue;
        public float _max;
        public float _min;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public string GetName() {  return default!; }
        public float _baseValue;
        public float _defaultValue;
        public float _fadeRate;
        public float _regenRate;
        public global::Il2CppSystem.Func<float> _fadeRateMethod;
        public string _statName;
    }
}
