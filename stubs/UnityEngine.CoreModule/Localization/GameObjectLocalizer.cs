// Stand-in for Unity.Localization (UnityEngine.Localization.PropertyVariants.GameObjectLocalizer): a component that swaps properties per locale.
namespace UnityEngine.Localization.PropertyVariants;

public partial class GameObjectLocalizer : MonoBehaviour
{
    public GameObjectLocalizer(IntPtr pointer) : base(pointer)
    {
    }

    public GameObjectLocalizer()
    {
    }
}
