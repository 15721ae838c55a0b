// Stand-in for bolt (Bolt.NetworkTransform): the player helper's members; plain, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkTransform
    {
        /// <summary>Binds the simulated and rendered transforms.</summary>
        public void SetTransforms(global::UnityEngine.Transform simulate, global::UnityEngine.Transform render)
        {
            Simulate = simulate;
            Render = render;
        }
    }
}
