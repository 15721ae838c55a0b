// Stand-in for Assembly-CSharp (SetPlayerSpawnPoint): the event's factory.
#nullable disable
public partial class SetPlayerSpawnPoint
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::SetPlayerSpawnPoint Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) => new SetPlayerSpawnPoint { TargetConnection = connection };
}
