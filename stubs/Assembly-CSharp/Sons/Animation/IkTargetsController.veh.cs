// Stand-in for Assembly-CSharp (Sons.Animation.IkTargetsController): the transforms an IK operation is relative to.
#nullable disable
namespace Sons.Animation
{
    public partial class IkTargetsController
    {
        public partial class IkOperation
        {
            public global::UnityEngine.Transform _relativeTo;
            public global::UnityEngine.Transform _relativeTo2;
        }
    }
}
