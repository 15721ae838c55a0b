// Stand-in for Assembly-CSharp (IScrewStructureWithStorageMobileState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IScrewStructureWithStorageMobileState : global::Il2CppSystem.Object
{
    public IScrewStructureWithStorageMobileState(nint pointer) : base(pointer) { }
    public IScrewStructureWithStorageMobileState() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTranslationControllerNetworkIdValue() { return TranslationControllerNetworkId; }
    public global::Bolt.NetworkId TranslationControllerNetworkId { get; set; }
}
