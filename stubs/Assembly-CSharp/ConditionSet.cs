// Stand-in for Assembly-CSharp (ConditionSet): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ConditionSet : global::Il2CppSystem.Object
{
    public ConditionSet(nint pointer) : base(pointer) { }
    public ConditionSet() : base(global::System.IntPtr.Zero) { }
}
