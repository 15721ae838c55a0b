// Stand-in for Assembly-CSharp (Sons.Atmosphere.SeasonsManager): the season fields the world environment reads; plain fields.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class SeasonsManager
    {
        public int _previousSeason;
        public bool _seasonIsLocked;
    }
}
