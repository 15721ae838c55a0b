// Stand-in for bolt (Bolt.PrefabId): only the members Dortelio calls; the prefab id value type, its value kept as given.
#nullable disable
namespace Bolt
{
    public partial record struct PrefabId
    {
        public PrefabId(int arg0) { Value = arg0; }
        public int Value { get; set; }
    }
}
