// Stand-in for bolt (IFactory): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IFactory : global::Il2CppSystem.Object
{
    public IFactory(nint pointer) : base(pointer) { }
    public IFactory() : base(global::System.IntPtr.Zero) { }
    public global::TypeId TypeId { get; set; }
    public global::Bolt.UniqueId TypeKey { get; set; }
}
