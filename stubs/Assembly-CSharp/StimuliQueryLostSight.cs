// Stand-in for Assembly-CSharp (StimuliQueryLostSight): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StimuliQueryLostSight : global::Il2CppSystem.Object
{
    public StimuliQueryLostSight(nint pointer) : base(pointer) { }
    public StimuliQueryLostSight() : base(global::System.IntPtr.Zero) { }
}
