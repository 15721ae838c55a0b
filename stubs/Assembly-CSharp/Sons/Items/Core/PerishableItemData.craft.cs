// Stand-in for Assembly-CSharp (Sons.Items.Core.PerishableItemData): the authored states and their effects; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class PerishableItemData
    {
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Items.Core.PerishableItemData.StateData> StatesData { get; set; }
        public partial class StateData
        {
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Items.Core.StatEffect> StatEffects { get; set; }
        }
    }
}
