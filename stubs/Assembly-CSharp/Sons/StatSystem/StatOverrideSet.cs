// Stand-in for Assembly-CSharp (Sons.StatSystem.StatOverrideSet): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class StatOverrideSet : global::UnityEngine.ScriptableObject
    {
        public StatOverrideSet(nint pointer) : base(pointer) { }
        public StatOverrideSet() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.StatSystem.StatOverride> _stats;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetRuntimeRegenRateMultiplier(string arg0, float arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetFadeRate(string arg0, ref float arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetRegenRate(string arg0, ref float arg1) {  return default!; }
    }
}
