// Stand-in for bolt (BoltDoubleList): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltDoubleList<T0> : global::Il2CppSystem.Object
{
    public BoltDoubleList(nint pointer) : base(pointer) { }
    public BoltDoubleList() : base(global::System.IntPtr.Zero) { }
    public T0 first;
    public int _count;
    public int count;
}
