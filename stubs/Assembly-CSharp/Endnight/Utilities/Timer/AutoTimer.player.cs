// Stand-in for Assembly-CSharp (Endnight.Utilities.Timer.AutoTimer): the player helper's members; plain, no game logic.
#nullable disable
namespace Endnight.Utilities.Timer
{
    public partial class AutoTimer
    {
        public bool IsRunning() => !_stopped;
    }
}
