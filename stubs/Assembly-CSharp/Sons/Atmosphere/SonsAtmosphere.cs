// Stand-in for Assembly-CSharp (Sons.Atmosphere.SonsAtmosphere): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class SonsAtmosphere : global::Il2CppSystem.Object
    {
        public SonsAtmosphere(nint pointer) : base(pointer) { }
        public SonsAtmosphere() : base(global::System.IntPtr.Zero) { }
    }
}
