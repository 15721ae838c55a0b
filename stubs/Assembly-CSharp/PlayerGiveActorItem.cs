// Stand-in for Assembly-CSharp (PlayerGiveActorItem): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class PlayerGiveActorItem : global::Bolt.Event
{
    public PlayerGiveActorItem(nint pointer) : base(pointer) { }
    static PlayerGiveActorItem() => global::NativeGameClass.Register<PlayerGiveActorItem>();
    public PlayerGiveActorItem() : base(global::NativeGameClass.New<PlayerGiveActorItem>()) { }
}
