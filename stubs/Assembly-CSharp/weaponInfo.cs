// Stand-in for Assembly-CSharp (weaponInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class weaponInfo : global::Il2CppSystem.Object
{
    public weaponInfo(nint pointer) : base(pointer) { }
    public weaponInfo() : base(global::System.IntPtr.Zero) { }
}
