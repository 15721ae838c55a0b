// Stand-in for bolt (Bolt.Entity): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Entity
    {
        public bool HasPredictedControl { get; set; }
    }
}
