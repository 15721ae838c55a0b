// Stand-in for Assembly-CSharp (Construction.GridSnapSize): the building grid's half cell length; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public static partial class GridSnapSize
    {
        public static float _HalfLength_k__BackingField;
    }
}
