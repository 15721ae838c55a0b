// Stand-in for bolt (Bolt.MecanimDirection): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class MecanimDirection : global::Il2CppSystem.Object
    {
        public MecanimDirection(nint pointer) : base(pointer) { }
        public MecanimDirection() : base(global::System.IntPtr.Zero) { }
        public static global::Bolt.MecanimDirection UsingAnimatorMethods { get; set; }
        public static global::Bolt.MecanimDirection UsingBoltProperties { get; set; }
    }
}
