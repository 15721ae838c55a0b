// Stand-in for bolt (Bolt.Factory): the serializer factories by state type and by serializer id; holds what is registered.
#nullable disable
namespace Bolt
{
    public partial class Factory : global::Il2CppSystem.Object
    {
        public Factory(nint pointer) : base(pointer) { }
        public Factory() : base(global::System.IntPtr.Zero) { }
        public static readonly global::System.Collections.Generic.List<global::IFactory> Registered = new();

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::IFactory GetFactory(global::TypeId id) => Registered.Find(factory => factory.TypeId.Value == id.Value);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::IFactory GetFactory(global::Bolt.UniqueId id) => Registered.Find(factory => factory.TypeKey == id);
    }
}
