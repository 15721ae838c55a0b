// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailTypes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailTypes : global::Il2CppSystem.Object
    {
        public VailTypes(nint pointer) : base(pointer) { }
        public VailTypes() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::Sons.Ai.Vail.VailActorClassId> _typeToClass;
    }
}
