// Stand-in for FMODUnity (FMOD.ATTRIBUTES_3D): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial class ATTRIBUTES_3D : global::Il2CppSystem.Object
    {
        public ATTRIBUTES_3D(nint pointer) : base(pointer) { }
        public ATTRIBUTES_3D() : base(global::System.IntPtr.Zero) { }
    }
}
