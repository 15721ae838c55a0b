// Stand-in for bolt (Bolt.MecanimLayerConfig): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class MecanimLayerConfig : global::Il2CppSystem.Object
    {
        public MecanimLayerConfig(nint pointer) : base(pointer) { }
        public MecanimLayerConfig() : base(global::System.IntPtr.Zero) { }
        public int LayerIndex { get; set; }
        public int ArrayIndex { get; set; }
        public string Name { get; set; }
        public int Hash_Recv { get; set; }
        public bool SyncWeight { get; set; }
    }
}
