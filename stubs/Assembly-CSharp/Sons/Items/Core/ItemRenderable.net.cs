// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemRenderable): the instantiate operation handle Dortelio reads.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ItemRenderable
    {
        public global::UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<global::UnityEngine.GameObject> _instantiateAsyncOperationHandle;
    }
}
