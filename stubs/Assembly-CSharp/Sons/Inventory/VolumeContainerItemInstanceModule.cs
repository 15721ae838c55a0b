// Stand-in for Assembly-CSharp (Sons.Inventory.VolumeContainerItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class VolumeContainerItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public VolumeContainerItemInstanceModule(nint pointer) : base(pointer) { }
        public VolumeContainerItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        public float _MaxVolume_k__BackingField;
        public float _CurrentVolume_k__BackingField;
        public new bool _isInstantiated;
        public global::Sons.Items.Core.VolumeContainerItemData _data;
        public global::UnityEngine.Events.UnityEvent<float> OnVolumeChanged { get; set; }
        public global::Sons.Items.Core.StatRecipe _statRecipe;
        public float CurrentVolume { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Empty(float arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetContents(float arg0, global::Sons.Items.Core.StatRecipe arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Refill(float arg0, global::Sons.Items.Core.StatRecipe arg1) {  }
    }
}
