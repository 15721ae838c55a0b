// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureCraftingNode): the node's footprint colliders and diameter, taken from its own box colliders; no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureCraftingNode
    {
        public float _maxDiameter;

        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.BoxCollider> _colliders;

        /// <summary>Keeps the node's box colliders; the diameter is that of a sphere round the node holding them all.</summary>
        public void InitColliders()
        {
            _colliders = new();
            _maxDiameter = 0f;
            foreach (var collider in GetComponents<global::UnityEngine.BoxCollider>())
            {
                _colliders.Add(collider);
                _maxDiameter = global::System.Math.Max(_maxDiameter, 2f * collider.center.magnitude + collider.size.magnitude);
            }
        }

        public float GetMaxDiameter() => _maxDiameter;
    }
}
