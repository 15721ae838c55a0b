// Stand-in for Assembly-CSharp (Endnight.Types.SingletonBehaviour): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Types
{
    public partial class SingletonBehaviour : global::Il2CppSystem.Object
    {
        public SingletonBehaviour(nint pointer) : base(pointer) { }
        public SingletonBehaviour() : base(global::System.IntPtr.Zero) { }
    }
}
