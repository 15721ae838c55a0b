// Stand-in for Assembly-CSharp (Sons.Multiplayer.IdObject): the registry of named id-object keys the server reads; plain static property.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class IdObject : global::UnityEngine.MonoBehaviour
    {
        public IdObject(nint pointer) : base(pointer) { }
        public IdObject() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray NamedKeys { get; set; }
    }
}
