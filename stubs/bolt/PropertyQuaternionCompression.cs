// Stand-in for bolt (PropertyQuaternionCompression): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PropertyQuaternionCompression : global::Il2CppSystem.Object
{
    public PropertyQuaternionCompression(nint pointer) : base(pointer) { }
    public PropertyQuaternionCompression() : base(global::System.IntPtr.Zero) { }
    public bool QuaternionMode { get; set; }
    public bool QuaternionStrictComparison { get; set; }
    public global::PropertyVectorCompressionSettings Euler { get; set; }
    public global::PropertyFloatCompressionSettings Quaternion { get; set; }
}
