// Stand-in for Assembly-CSharp (Construction.Structure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class Structure : global::UnityEngine.MonoBehaviour
    {
        public Structure(nint pointer) : base(pointer) { }
        public Structure() : base(global::System.IntPtr.Zero) { }
        public ushort TypeID { get; set; }
        public uint InstanceID { get; set; }
        public global::UnityEngine.Transform ElementRoot { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::Construction.Structure> _structures;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::Directions> Supporting { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::Directions> SupportedBy { get; set; }
        public int LinkedStructureCount { get; set; }
        public global::Construction.SuperStructure SuperStructure { get; set; }
    }
}
