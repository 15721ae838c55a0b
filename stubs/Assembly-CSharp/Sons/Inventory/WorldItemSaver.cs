// Stand-in for Assembly-CSharp (Sons.Inventory.WorldItemSaver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class WorldItemSaver : global::UnityEngine.MonoBehaviour
    {
        public WorldItemSaver(nint pointer) : base(pointer) { }
        public WorldItemSaver() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Delegate _onSerializeCallback;
        public global::Il2CppSystem.Delegate _onDeserializeCallback;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetSaveActive(bool arg0) {  }
        public bool _ignorePosition;
        public bool _ignoreRotation;
        public global::Sons.Inventory.WorldItemState _itemState;
        public bool _saveActive;
        public bool _selfDestructFromState;
        public int Length { get; set; }
        public global::Sons.Inventory.WorldItemSaver this[int index] { get => default!; set { } }
    }
}
