// Stand-in for Assembly-CSharp (Sons.Events.GameEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Events
{
    public partial class GameEvent : global::Il2CppSystem.Object
    {
        public GameEvent(nint pointer) : base(pointer) { }
        public GameEvent() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppSystem.Object ItemPickedUp { get; set; }
        public static object LoadedMainScene { get; set; }
        public static global::Il2CppSystem.Object ItemCrafted { get; set; }
        public static global::Il2CppSystem.Object ItemConsumed { get; set; }
        public static global::Il2CppSystem.Object ArmorEquipped { get; set; }
    }
}
