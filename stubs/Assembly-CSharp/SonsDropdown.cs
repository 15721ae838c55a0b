// Stand-in for Assembly-CSharp (SonsDropdown): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SonsDropdown : global::TMPro.TMP_Dropdown
{
    public SonsDropdown(nint pointer) : base(pointer) { }
    public SonsDropdown() : base(global::System.IntPtr.Zero) { }
}
