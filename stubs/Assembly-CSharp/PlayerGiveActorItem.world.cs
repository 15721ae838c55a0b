// Stand-in for Assembly-CSharp (PlayerGiveActorItem): the give-item payload the server policy reads; plain properties.
#nullable disable
public partial class PlayerGiveActorItem
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetActorNetworkIdValue() {  return ActorNetworkId; }
    public global::Bolt.NetworkId ActorNetworkId { get; set; }
    public int ItemId { get; set; }
    public int Amount { get; set; }
    public global::Bolt.IProtocolToken ItemInstance { get; set; }
}
