// Stand-in for Assembly-CSharp (Sons.Construction.NetworkTimeOfDay): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Construction
{
    public partial class NetworkTimeOfDay : global::Bolt.EntityBehaviour<global::Sons.Interfaces.ITimeOfDayState>
    {
        public NetworkTimeOfDay(nint pointer) : base(pointer) { }
        public NetworkTimeOfDay() : base() { }
    }
}
