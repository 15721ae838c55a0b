// Stand-in for bolt (DismemberItemInstanceModuleBoltData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DismemberItemInstanceModuleBoltData : global::Il2CppSystem.Object
{
    public DismemberItemInstanceModuleBoltData(nint pointer) : base(pointer) { }
    public DismemberItemInstanceModuleBoltData() : base(global::System.IntPtr.Zero) { }
    public int ActorTypeId { get; set; }
    public int ActorSeed { get; set; }
    public bool IsBloody { get; set; }
}
