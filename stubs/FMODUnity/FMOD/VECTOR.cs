// Stand-in for FMODUnity (FMOD.VECTOR): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace FMOD
{
    public partial class VECTOR : global::Il2CppSystem.Object
    {
        public VECTOR(nint pointer) : base(pointer) { }
        public VECTOR() : base(global::System.IntPtr.Zero) { }
        public float x;
        public float y;
        public float z;
    }
}
