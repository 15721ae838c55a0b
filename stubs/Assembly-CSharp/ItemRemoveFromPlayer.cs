// Stand-in for Assembly-CSharp (ItemRemoveFromPlayer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ItemRemoveFromPlayer : global::Bolt.Event
{
    public ItemRemoveFromPlayer(nint pointer) : base(pointer) { }
    public ItemRemoveFromPlayer() : base(global::System.IntPtr.Zero) { }
    public int ItemId { get; set; }
}
