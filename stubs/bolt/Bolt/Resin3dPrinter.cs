// Stand-in for bolt (Bolt.Resin3dPrinter): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinter : global::UnityEngine.MonoBehaviour
    {
        public Resin3dPrinter(nint pointer) : base(pointer) { }
        public Resin3dPrinter() : base(global::System.IntPtr.Zero) { }
        public bool IsPrinting { get; set; }
        public bool IsPaused { get; set; }
        public float PrintJobPercentComplete { get; set; }
        public bool HasCompletedPrintsOnTheBed { get; set; }
        public global::Bolt.Resin3dPrinterLaptop _connectedLaptop;
        public global::BoltEntity entity;
        public float CurrentResinVolume { get; set; }
        public float MaxResinVolume { get; set; }
    }
}
