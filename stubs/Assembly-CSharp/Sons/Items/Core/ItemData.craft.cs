// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemData): the definition fields Dortelio's item catalog reads; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemData
    {
        public string _uiTitle;
        public string _uiTitlePlural;
        public string _uiDescription;
        public string _translationKey;
        public int _maxVirtualPickups;
        public int _maxWorldPickups;
        public bool _allowPickupWhenInventoryIsFull;
        public bool _blocksWaterInteractions;
        public bool _requiresTwoHandsToEat;
        public bool _allowQuickSelect;
        public int _quickSelectSlot;
        public bool _canBeHotKeyed;
        public bool _hotkeyCanToggleItem;
        public bool _excludeFromSpawnAll;
        public bool _isLegacyItem;
        public bool _alwaysLoadStashedFromSaves;
        public bool _preventEquipFromInventoryView;
        public global::UnityEngine.Transform _propPrefab;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray _tags;
    }
}
