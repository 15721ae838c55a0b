// Stand-in for bolt (Bolt.NetworkProperty_Transform): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_Transform : global::Bolt.NetworkProperty
    {
        public NetworkProperty_Transform(nint pointer) : base(pointer) { }
        public NetworkProperty_Transform() : base(global::System.IntPtr.Zero) { }
        public static int POSITION { get; set; }
        public static int ROTATION { get; set; }
        public static int VELOCITY { get; set; }
        public new long OffsetStorage { get; set; }
        public int PositionMask { get; set; }
        public int RotationMask { get; set; }
        public bool PositionEnabled { get; set; }
        public bool RotationEnabled { get; set; }
        public global::PropertyVectorCompressionSettings PositionCompression { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object GetPosition(global::UnityEngine.Transform arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Vector3 CalculateVelocity(global::Bolt.NetworkTransform arg0, object arg1) {  return default!; }
        public new string PropertyName { get; set; }
        public new int OffsetProperties { get; set; }
        public global::Bolt.TransformSpaces Space { get; set; }
        public global::PropertyExtrapolationSettings Extrapolation { get; set; }
        public new global::PropertyInterpolationSettings Interpolation { get; set; }
        public global::PropertyQuaternionCompression RotationCompression { get; set; }
    }
}
