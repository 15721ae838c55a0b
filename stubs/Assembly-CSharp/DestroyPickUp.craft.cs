// Stand-in for Assembly-CSharp (DestroyPickUp): the event fields a pickup destroy request carries; plain fields, no game logic.
#nullable disable
public partial class DestroyPickUp
{
    public global::BoltEntity PickUpEntity { get; set; }
    public global::BoltEntity Player { get; set; }
    public int ItemId { get; set; }
    public int SiblingId { get; set; }
    public bool FakeDrop { get; set; }
    public global::Bolt.NetworkId GetPlayerNetworkIdValue() => Player != null ? Player.networkId : default;
}
