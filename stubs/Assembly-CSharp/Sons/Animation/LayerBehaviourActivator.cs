// Stand-in for Assembly-CSharp (Sons.Animation.LayerBehaviourActivator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class LayerBehaviourActivator : global::Il2CppSystem.Object
    {
        public LayerBehaviourActivator(nint pointer) : base(pointer) { }
        public LayerBehaviourActivator() : base(global::System.IntPtr.Zero) { }
        public LayerBehaviourActivator(string arg0, int arg1, bool arg2, float arg3) : base(global::System.IntPtr.Zero) {  }
        public bool IsActive { get; set; }
    }
}
