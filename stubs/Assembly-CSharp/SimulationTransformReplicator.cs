// Stand-in for Assembly-CSharp (SimulationTransformReplicator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SimulationTransformReplicator : global::BoltEntity
{
    public SimulationTransformReplicator(nint pointer) : base(pointer) { }
    public SimulationTransformReplicator() : base(global::System.IntPtr.Zero) { }
}
