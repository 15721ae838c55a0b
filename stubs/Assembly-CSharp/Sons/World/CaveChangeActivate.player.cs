// Stand-in for Assembly-CSharp (Sons.World.CaveChangeActivate): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Sons.World
{
    public partial class CaveChangeActivate
    {
        public global::UnityEngine.Events.UnityEvent _triggerOnEnteredLocal;
        public global::UnityEngine.Events.UnityEvent _triggerOnExitedLocal;
    }
}
