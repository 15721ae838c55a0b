// Stand-in for Assembly-CSharp (NetworkArray_Entity): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NetworkArray_Entity : global::Il2CppSystem.Object
{
    public NetworkArray_Entity(nint pointer) : base(pointer) { }
    public NetworkArray_Entity() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetValueNetworkId(int arg0) {  return default!; }
    public int Length { get; set; }
    public global::BoltEntity this[int index] { get => default!; set { } }
}
