// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerHangGliderAction): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerHangGliderAction
    {
        public global::UnityEngine.Animations.ParentConstraint _parentConstraint;
    }
}
