// Stand-in for Assembly-CSharp (Sons.Interfaces.ITimeOfDayState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Interfaces
{
    public partial class ITimeOfDayState : global::Il2CppSystem.Object
    {
        public ITimeOfDayState(nint pointer) : base(pointer) { }
        public ITimeOfDayState() : base() { }
    }
}
