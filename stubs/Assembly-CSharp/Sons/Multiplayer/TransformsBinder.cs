// Stand-in for Assembly-CSharp (Sons.Multiplayer.TransformsBinder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class TransformsBinder : global::Il2CppSystem.Object
    {
        public TransformsBinder(nint pointer) : base(pointer) { }
        public TransformsBinder() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _entity;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _state;
        public global::Bolt.NetworkTransform _networkTransform;
        public int _propertyIndex;
        public global::UnityEngine.Transform _transform;
        public bool _isBoundOrErrored;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Bind(global::UnityEngine.Transform arg0) {  }
    }
}
