// Stand-in for Assembly-CSharp (Sons.Gameplay.RebreatherController): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class RebreatherController
    {
        public bool _mouthpieceIsLowered;
    }
}
