// Stand-in for Assembly-CSharp (ItemRemoveFromPlayer): the event factory the host's item removals call; a new event aimed at the connection.
#nullable disable
public partial class ItemRemoveFromPlayer
{
    public static global::ItemRemoveFromPlayer Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) => new ItemRemoveFromPlayer { TargetConnection = connection };
}
