// Stand-in for Assembly-CSharp (Endnight.Utilities.SetTargetsActive.Events): the trigger kinds Dortelio compares with.
#nullable disable
namespace Endnight.Utilities
{
    public partial class SetTargetsActive
    {
        public enum Events
        {
            None,
            LocalPlayer
        }
    }
}
