// Stand-in for Assembly-CSharp (Sons.Animation.AnimatorLayersController): the player helper's members; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class AnimatorLayersController
    {
        public partial class LayerData
        {
            public float CurrentWeight { get; set; }
        }
    }
}
