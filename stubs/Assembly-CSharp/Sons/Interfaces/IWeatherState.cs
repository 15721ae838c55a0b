// Stand-in for Assembly-CSharp (Sons.Interfaces.IWeatherState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Interfaces
{
    public partial class IWeatherState : global::Il2CppSystem.Object
    {
        public IWeatherState(nint pointer) : base(pointer) { }
        public IWeatherState() : base() { }
    }
}
