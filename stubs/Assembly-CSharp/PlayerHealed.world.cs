// Stand-in for Assembly-CSharp (PlayerHealed): the event factory the server hooks call; a new event aimed at the connection.
#nullable disable
public partial class PlayerHealed
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::PlayerHealed Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) {  return new PlayerHealed { TargetConnection = connection }; }
}
