// Stand-in for Assembly-CSharp (ContainerItemSpawnerData): the members Dortelio's crafting reads; plain fields, no game logic.
#nullable disable
public partial class ContainerItemSpawnerData
{
    public global::Il2CppSystem.Collections.Generic.List<global::ContainerItemSpawnerData.PickupItemAndSpawnWeight> _items;
    public float _emptyChance;
    public bool _doNotAllowDuplicates;
    public global::UnityEngine.Vector2Int _countRange;
    public int _maxWeight;
    public partial class PickupItemAndSpawnWeight
    {
        public int _id;
        public int _weight;
        public int _maxCount;
        public int _maxWeight;
    }
}
