// Stand-in for com.rlabrecque.steamworks.net (Steamworks.ItemPlatingStructureActivateEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial class ItemPlatingStructureActivateEvent : global::Il2CppSystem.Object
    {
        public ItemPlatingStructureActivateEvent(nint pointer) : base(pointer) { }
        public ItemPlatingStructureActivateEvent() : base(global::System.IntPtr.Zero) { }
        public object Target { get; set; }
    }
}
