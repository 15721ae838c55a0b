// Stand-in for bolt (Bolt.ItemInfo): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class ItemInfo
    {
        public int Id { get; set; }
        public int Bonus { get; set; }
        public float BonusValue { get; set; }
        public int IntVal1 { get; set; }
        public float FloatVal1 { get; set; }
    }
}
