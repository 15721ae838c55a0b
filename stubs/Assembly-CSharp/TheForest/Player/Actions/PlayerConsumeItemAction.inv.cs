// Stand-in for Assembly-CSharp (TheForest.Player.Actions.PlayerConsumeItemAction): the consume coroutine's state the presentation guard reads.
#nullable disable
namespace TheForest.Player.Actions
{
    public partial class PlayerConsumeItemAction
    {
        public partial class _ConsumeItemRoutine_d__16
        {
            public int __1__state;
            public global::TheForest.Player.Actions.PlayerConsumeItemAction __4__this;
        }
    }
}
