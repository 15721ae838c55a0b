// Stand-in for Assembly-CSharp (SnowProfile): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SnowProfile : global::Il2CppSystem.Object
{
    public SnowProfile(nint pointer) : base(pointer) { }
    public SnowProfile() : base(global::System.IntPtr.Zero) { }
    public float _snowHeight;
    public float _fadeRange;
    public float _snowAmount;
}
