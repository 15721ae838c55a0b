// Stand-in for bolt (BoltDoubleList): the node walk the server sessions read; the nodes are linked in a ring, as added.
#nullable disable
public partial class BoltDoubleList<T0>
{
    private readonly global::System.Collections.Generic.List<T0> _nodes = new();
    /// <summary>The node after the given one; the last links back to the first.</summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public T0 Next(T0 item) { int index = _nodes.IndexOf(item); return index < 0 ? default! : _nodes[(index + 1) % _nodes.Count]; }
    public void AddLast(T0 item) { _nodes.Add(item); first = _nodes[0]; _count = count = _nodes.Count; }
}
