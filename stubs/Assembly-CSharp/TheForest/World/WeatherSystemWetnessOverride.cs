// Stand-in for Assembly-CSharp (TheForest.World.WeatherSystemWetnessOverride): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.World
{
    public partial class WeatherSystemWetnessOverride : global::UnityEngine.MonoBehaviour
    {
        public WeatherSystemWetnessOverride(nint pointer) : base(pointer) { }
        public WeatherSystemWetnessOverride() : base(global::System.IntPtr.Zero) { }
        public float _wetnessOverride;
        public float _rainOverride;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDisable() {  }
    }
}
