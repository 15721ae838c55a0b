// Stand-in for bolt (Bolt.NetworkState): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkState
    {
        public global::UnityEngine.Animator Animator { get; set; }
    }
}
