// Stand-in for bolt (Bolt.IEntitySerializer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class IEntitySerializer : global::Il2CppSystem.Object
    {
        public IEntitySerializer(nint pointer) : base(pointer) { }
        public IEntitySerializer() : base(global::System.IntPtr.Zero) { }
    }
}
