// Stand-in for bolt (Bolt.NetworkTransform): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkTransform : global::Il2CppSystem.Object
    {
        public NetworkTransform(nint pointer) : base(pointer) { }
        public NetworkTransform() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Object Clamper { get; set; }
        public static partial class __c { public static global::Il2CppSystem.Object __9__14_0; }
        public global::UnityEngine.Transform Simulate { get; set; }
        public global::UnityEngine.Transform Render { get; set; }
        public global::Bolt.DoubleBuffer<global::UnityEngine.Vector3> RenderDoubleBufferPosition { get; set; }
        public global::Bolt.DoubleBuffer<global::UnityEngine.Quaternion> RenderDoubleBufferRotation { get; set; }
    }
}
