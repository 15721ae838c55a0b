// Stand-in for Assembly-CSharp (RobbyClearOrder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RobbyClearOrder : global::Il2CppSystem.Object
{
    public RobbyClearOrder(nint pointer) : base(pointer) { }
    public RobbyClearOrder() : base(global::System.IntPtr.Zero) { }
}
