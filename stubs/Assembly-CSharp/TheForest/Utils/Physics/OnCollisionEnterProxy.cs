// Stand-in for Assembly-CSharp (TheForest.Utils.Physics.OnCollisionEnterProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils.Physics
{
    public partial class OnCollisionEnterProxy : global::Il2CppSystem.Object
    {
        public OnCollisionEnterProxy(nint pointer) : base(pointer) { }
        public OnCollisionEnterProxy() : base(global::System.IntPtr.Zero) { }
    }
}
