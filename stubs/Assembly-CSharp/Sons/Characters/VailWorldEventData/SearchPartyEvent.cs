// Stand-in for Assembly-CSharp (Sons.Characters.VailWorldEventData.SearchPartyEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Characters.VailWorldEventData
{
    public partial class SearchPartyEvent : global::Il2CppSystem.Object
    {
        public SearchPartyEvent(nint pointer) : base(pointer) { }
        public SearchPartyEvent() : base(global::System.IntPtr.Zero) { }
    }
}
