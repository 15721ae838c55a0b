// Stand-in for Assembly-CSharp (Sons.Electricity.Wire): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Electricity
{
    public partial class Wire : global::UnityEngine.MonoBehaviour
    {
        public Wire(nint pointer) : base(pointer) { }
        public Wire() : base(global::System.IntPtr.Zero) { }
        public object _PowerGrid_k__BackingField;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _connectedWires;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _connectedPowerSources;
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppSystem.Object> _connectedDevices;
    }
}
