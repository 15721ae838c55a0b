// Stand-in for Assembly-CSharp (Sons.Characters.VailWorldEventData.EventBase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Characters.VailWorldEventData
{
    public partial class EventBase : global::Il2CppSystem.Object
    {
        public EventBase(nint pointer) : base(pointer) { }
        public EventBase() : base(global::System.IntPtr.Zero) { }
    }
}
