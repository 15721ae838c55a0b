// Stand-in for bolt (Bolt.NetworkTransform): the replicated pose, and binding the simulated and rendered transforms.
#nullable disable
namespace Bolt
{
    public partial class NetworkTransform
    {
        public global::UnityEngine.Vector3 Position { get; set; }
        public global::UnityEngine.Quaternion Rotation { get; set; }

        /// <summary>
        /// Binds both transforms; with a render transform, both render samples start at the
        /// simulated transform's pose.
        /// </summary>
        public void SetTransforms(global::UnityEngine.Transform simulate, global::UnityEngine.Transform render)
        {
            Simulate = simulate;
            Render = render;
            if (render == null || simulate == null) return;
            RenderDoubleBufferPosition ??= new global::Bolt.DoubleBuffer<global::UnityEngine.Vector3>();
            RenderDoubleBufferRotation ??= new global::Bolt.DoubleBuffer<global::UnityEngine.Quaternion>();
            RenderDoubleBufferPosition.Previous = RenderDoubleBufferPosition.Current = simulate.position;
            RenderDoubleBufferRotation.Previous = RenderDoubleBufferRotation.Current = simulate.rotation;
        }
    }
}
