// Stand-in for Assembly-CSharp (ItemRemoveFromPlayer): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class ItemRemoveFromPlayer : global::Bolt.Event
{
    public ItemRemoveFromPlayer(nint pointer) : base(pointer) { }
    static ItemRemoveFromPlayer() => global::NativeGameClass.Register<ItemRemoveFromPlayer>();
    public ItemRemoveFromPlayer() : base(global::NativeGameClass.New<ItemRemoveFromPlayer>()) { }
    public int ItemId { get; set; }
}
