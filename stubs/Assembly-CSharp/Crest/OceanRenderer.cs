// Stand-in for Assembly-CSharp (Crest.OceanRenderer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Crest
{
    public partial class OceanRenderer : global::UnityEngine.MonoBehaviour
    {
        public OceanRenderer(nint pointer) : base(pointer) { }
        public OceanRenderer() : base(global::System.IntPtr.Zero) { }
        public static global::Crest.OceanRenderer _Instance_k__BackingField;
        public global::UnityEngine.Transform Root { get; set; }
        public global::Sons.Wind.ICollProvider _CollisionProvider_k__BackingField;
        public float CurrentTime { get; set; }
        public global::UnityEngine.Object _timeProvider;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _timeProviderDefault;
    }
}
