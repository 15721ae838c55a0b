// Stand-in for Assembly-CSharp (Sons.Save.IRegisteredSerializer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Save
{
    public partial class IRegisteredSerializer : global::Il2CppSystem.Object
    {
        public IRegisteredSerializer(nint pointer) : base(pointer) { }
        public IRegisteredSerializer() : base(global::System.IntPtr.Zero) { }
        public bool HasTarget { get; set; }
        public string Name { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Is(object arg0) {  return default!; }
    }
}
