// Stand-in for Assembly-CSharp (Sons.Animation.ILayerBehaviourActivator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class ILayerBehaviourActivator : global::Il2CppSystem.Object
    {
        public ILayerBehaviourActivator(nint pointer) : base(pointer) { }
        public ILayerBehaviourActivator() : base(global::System.IntPtr.Zero) { }
        public bool IsActive { get; set; }
    }
}
