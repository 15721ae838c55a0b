// Stand-in for Assembly-CSharp (Sons.Item.CoopWeatherProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Item
{
    public partial class CoopWeatherProxy : global::Bolt.EntityBehaviour<global::Sons.Interfaces.IWeatherState>
    {
        public CoopWeatherProxy(nint pointer) : base(pointer) { }
        public CoopWeatherProxy() : base(global::System.IntPtr.Zero) { }
        public bool _isServer;
    }
}
