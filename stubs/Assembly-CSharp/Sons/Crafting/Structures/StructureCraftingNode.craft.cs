// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureCraftingNode): the node's footprint diameter and collider setup; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureCraftingNode
    {
        public float _maxDiameter;

        public void InitColliders() { }

        public float GetMaxDiameter() => _maxDiameter;
    }
}
