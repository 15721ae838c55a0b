// Stand-in for Assembly-CSharp (Sons.Items.Core.PerishableItemData): the per-state data a perishable module points at.
#nullable disable
namespace Sons.Items.Core
{
    public partial class PerishableItemData
    {
        public partial class StateData : global::Il2CppSystem.Object
        {
            public StateData(nint pointer) : base(pointer) { }
            public StateData() : base(global::System.IntPtr.Zero) { }
            public global::Sons.Items.Core.PerishableItemData.State State { get; set; }
        }
    }
}
