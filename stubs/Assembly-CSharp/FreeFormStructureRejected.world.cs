// Stand-in for Assembly-CSharp (FreeFormStructureRejected): the event factory the server hooks call; a new event aimed at the connection.
#nullable disable
public partial class FreeFormStructureRejected
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::FreeFormStructureRejected Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) {  return new FreeFormStructureRejected { TargetConnection = connection }; }
}
