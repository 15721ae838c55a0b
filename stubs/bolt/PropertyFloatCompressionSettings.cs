// Stand-in for bolt (PropertyFloatCompressionSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PropertyFloatCompressionSettings : global::Il2CppSystem.Object
{
    public PropertyFloatCompressionSettings(nint pointer) : base(pointer) { }
    public PropertyFloatCompressionSettings() : base(global::System.IntPtr.Zero) { }
    public int _bits;
    public float _pack;
    public float _read;
    public float _shift;
}
