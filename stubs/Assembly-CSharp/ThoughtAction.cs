// Stand-in for Assembly-CSharp (ThoughtAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ThoughtAction : global::Il2CppSystem.Object
{
    public ThoughtAction(nint pointer) : base(pointer) { }
    public ThoughtAction() : base() { }
    public global::Sons.Animation.Mae.MaeSequence _sequence;
}
