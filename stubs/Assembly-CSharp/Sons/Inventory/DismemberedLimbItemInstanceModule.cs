// Stand-in for Assembly-CSharp (Sons.Inventory.DismemberedLimbItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class DismemberedLimbItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public DismemberedLimbItemInstanceModule(nint pointer) : base(pointer) { }
        public DismemberedLimbItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        public object ActorType { get; set; }
        public int ActorSeed { get; set; }
        public bool IsBloody { get; set; }
        public bool _isFresh;
        public global::UnityEngine.Color32 _bloodReveal;
    }
}
