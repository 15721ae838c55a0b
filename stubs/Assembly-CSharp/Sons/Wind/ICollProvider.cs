// Stand-in for Assembly-CSharp (Sons.Wind.ICollProvider): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Wind
{
    public partial class ICollProvider : global::Il2CppSystem.Object
    {
        public ICollProvider(nint pointer) : base(pointer) { }
        public ICollProvider() : base(global::System.IntPtr.Zero) { }
    }
}
