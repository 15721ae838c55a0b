// Stand-in for bolt (Bolt.MecanimMode): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class MecanimMode : global::Il2CppSystem.Object
    {
        public MecanimMode(nint pointer) : base(pointer) { }
        public MecanimMode() : base(global::System.IntPtr.Zero) { }
        public static global::Bolt.MecanimMode Parameter { get; set; }
    }
}
