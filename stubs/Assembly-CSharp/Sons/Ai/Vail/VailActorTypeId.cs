// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActorTypeId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailActorTypeId : global::Il2CppSystem.Object
    {
        public VailActorTypeId(nint pointer) : base(pointer) { }
        public VailActorTypeId() : base(global::System.IntPtr.Zero) { }
    }
}
