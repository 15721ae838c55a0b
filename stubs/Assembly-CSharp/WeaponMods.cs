// Stand-in for Assembly-CSharp (WeaponMods): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WeaponMods : global::UnityEngine.MonoBehaviour
{
    public WeaponMods(nint pointer) : base(pointer) { }
    public WeaponMods() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.List<global::WeaponMods.ModLink> _modLocations;
    public int Count { get; set; }
    public int Length { get; set; }
    public global::WeaponMods this[int index] { get => default!; set { } }
    public partial class ModLink : global::Il2CppSystem.Object
    {
        public ModLink(nint pointer) : base(pointer) { }
        public ModLink() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Items.Core.WeaponMod AttachedMod { get; set; }
    }
}
