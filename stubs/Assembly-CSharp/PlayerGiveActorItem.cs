// Stand-in for Assembly-CSharp (PlayerGiveActorItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerGiveActorItem : global::Bolt.Event
{
    public PlayerGiveActorItem(nint pointer) : base(pointer) { }
    public PlayerGiveActorItem() : base(global::System.IntPtr.Zero) { }
}
