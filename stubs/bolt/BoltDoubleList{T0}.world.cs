// Stand-in for bolt (BoltDoubleList): the node walk the server sessions read; no nodes are linked here.
#nullable disable
public partial class BoltDoubleList<T0>
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public T0 Next(T0 item) { return default!; }
}
