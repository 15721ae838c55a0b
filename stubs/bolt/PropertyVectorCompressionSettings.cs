// Stand-in for bolt (PropertyVectorCompressionSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PropertyVectorCompressionSettings : global::Il2CppSystem.Object
{
    public PropertyVectorCompressionSettings(nint pointer) : base(pointer) { }
    public PropertyVectorCompressionSettings() : base(global::System.IntPtr.Zero) { }
    public bool StrictComparison { get; set; }
    public global::PropertyFloatCompressionSettings X { get; set; }
    public global::PropertyFloatCompressionSettings Y { get; set; }
    public global::PropertyFloatCompressionSettings Z { get; set; }
}
