// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemRenderable): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemRenderable : global::UnityEngine.MonoBehaviour
    {
        public ItemRenderable(nint pointer) : base(pointer) { }
        public ItemRenderable() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _cachedLoadedObject;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDestroy() {  }
        public int Length { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase this[int index] { get => default!; set { } }
    }
}
