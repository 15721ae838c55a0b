// Stand-in for bolt (a printer laptop's blueprint entry): only the members Dortelio reads; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterBlueprint : global::UnityEngine.ScriptableObject
    {
        public Resin3dPrinterBlueprint(nint pointer) : base(pointer) { }
        public Resin3dPrinterBlueprint() : base(global::System.IntPtr.Zero) { }
        public int Id { get; set; }
        public string Name { get; set; }
        public int RequiredResin { get; set; }
        public float TotalPrintTime { get; set; }
    }
}
