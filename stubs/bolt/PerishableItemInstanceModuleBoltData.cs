// Stand-in for bolt (PerishableItemInstanceModuleBoltData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PerishableItemInstanceModuleBoltData : global::Il2CppSystem.Object
{
    public PerishableItemInstanceModuleBoltData(nint pointer) : base(pointer) { }
    public PerishableItemInstanceModuleBoltData() : base(global::System.IntPtr.Zero) { }
    public int CurrentState { get; set; }
    public float TimeRemainingInState { get; set; }
}
