// Stand-in for Assembly-CSharp (NetworkWeather): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NetworkWeather : global::Bolt.EntityBehaviour<global::Sons.Interfaces.IWeatherState>
{
    public NetworkWeather(nint pointer) : base(pointer) { }
    public NetworkWeather() : base() { }
    public bool _isServer;
}
