// Stand-in for Assembly-CSharp (Sons.Items.Core.ItemData.Types): the item type flags Dortelio tests.
namespace Sons.Items.Core
{
    public partial class ItemData
    {
        [global::System.Flags]
        public enum Types
        {
            Edible = 1,
        }
    }
}
