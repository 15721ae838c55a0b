// Stand-in for Assembly-CSharp (Sons.Animation.AnimatorLayersController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class AnimatorLayersController : global::UnityEngine.MonoBehaviour
    {
        public AnimatorLayersController(nint pointer) : base(pointer) { }
        public AnimatorLayersController() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RegisterLayerBehaviourDisabler(global::Sons.Animation.ILayerBehaviourActivator arg0) {  }
        public global::UnityEngine.Animator _animator;
        public global::Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Animation.AnimatorLayersController.LayerData> _layersData;
        public partial class LayerBehaviours : global::Il2CppSystem.Object
        {
            public LayerBehaviours(nint pointer) : base(pointer) { }
            public LayerBehaviours() : base(global::System.IntPtr.Zero) { }
            public static object Enable { get; set; }
        }
        public partial class LayerData : global::Il2CppSystem.Object
        {
            public LayerData(nint pointer) : base(pointer) { }
            public LayerData() : base(global::System.IntPtr.Zero) { }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RefreshState(global::UnityEngine.Animator arg0) {  }
            public float WeightAlpha { get; set; }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateCurrentWeight() {  }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyTo(global::UnityEngine.Animator arg0) {  }
            public int Layer { get; set; }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveDisabler(global::Sons.Animation.ILayerBehaviourActivator arg0) {  }
            public object Behaviour { get; set; }
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Animation.ILayerBehaviourActivator> Disablers { get; set; }
        }
    }
}
