// Stand-in for bolt (HeldItemWeaponMods): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HeldItemWeaponMods : global::Il2CppSystem.Object
{
    public HeldItemWeaponMods(nint pointer) : base(pointer) { }
    public HeldItemWeaponMods() : base(global::System.IntPtr.Zero) { }
    public global::Bolt.NetworkArray_Integer WeaponModIds { get; set; }
    public int ItemId { get; set; }
}
