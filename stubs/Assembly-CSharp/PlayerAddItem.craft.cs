// Stand-in for Assembly-CSharp (PlayerAddItem): the event factory the host's item grants call; a new event aimed at the connection.
#nullable disable
public partial class PlayerAddItem
{
    public static global::PlayerAddItem Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) => new PlayerAddItem { TargetConnection = connection };
}
