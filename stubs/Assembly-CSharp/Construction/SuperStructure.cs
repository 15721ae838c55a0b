// Stand-in for Assembly-CSharp (Construction.SuperStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class SuperStructure : global::Il2CppSystem.Object
    {
        public SuperStructure(nint pointer) : base(pointer) { }
        public SuperStructure() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Construction.SuperStructureRoom> _rooms;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsWithinAnyRoom(global::UnityEngine.Vector3 arg0, out global::Construction.SuperStructureRoom arg1) { arg1 = default!; return default!; }
    }
}
