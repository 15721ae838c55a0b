// Stand-in for bolt (Bolt.NetworkStorage): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkStorage : global::Il2CppSystem.Object
    {
        public NetworkStorage(nint pointer) : base(pointer) { }
        public NetworkStorage() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _IBoltListNode_list_k__BackingField;
        public int Frame { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Bolt.NetworkValue> Values { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PropertyChanged(int arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsSet(int arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Clear(int arg0) {  }
        public global::Il2CppSystem.Object Root { get; set; }
        public int Count { get; set; }
        public object this[int index] { get => default!; set { } }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Clear() {  }
    }
}
