// Stand-in for Assembly-CSharp (Crest.FlowProviderNull): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Crest
{
    public partial class FlowProviderNull : global::Il2CppSystem.Object
    {
        public FlowProviderNull(nint pointer) : base(pointer) { }
        public FlowProviderNull() : base(global::System.IntPtr.Zero) { }
    }
}
