// Stand-in for Assembly-CSharp (EntityTargets): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class EntityTargets : global::Il2CppSystem.Object
{
    public EntityTargets(nint pointer) : base(pointer) { }
    public EntityTargets() : base(global::System.IntPtr.Zero) { }
    public static global::EntityTargets Everyone { get; set; }
}
