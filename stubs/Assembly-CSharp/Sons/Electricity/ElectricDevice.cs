// Stand-in for Assembly-CSharp (the device behind an electric screw structure): only the members Dortelio reads; plain fields, no game logic.
#nullable disable
namespace Sons.Electricity
{
    public partial class ElectricDevice : global::UnityEngine.MonoBehaviour
    {
        public ElectricDevice(nint pointer) : base(pointer) { }
        public ElectricDevice() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Object _PowerGrid_k__BackingField;
        public global::Sons.Electricity.Wire _Wire_k__BackingField;
    }
}
