// Stand-in for Assembly-CSharp (Construction.Templates.ElementProfileDatabase): the registered element profiles; plain fields, no game logic.
#nullable disable
namespace Construction.Templates
{
    public partial class ElementProfileDatabase : global::UnityEngine.MonoBehaviour
    {
        public ElementProfileDatabase(nint pointer) : base(pointer) { }
        public ElementProfileDatabase() : base(global::System.IntPtr.Zero) { }
        public static global::Construction.Templates.ElementProfileDatabase _instance;
        public global::Il2CppSystem.Collections.Generic.List<global::Construction.Templates.ElementProfile> _profiles;
    }
}
