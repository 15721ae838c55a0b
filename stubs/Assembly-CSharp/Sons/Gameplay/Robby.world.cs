// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby): the order lists, running order and get-order fields the companion code reads; plain fields.
#nullable disable
namespace Sons.Gameplay
{
    public partial class Robby
    {
        public partial class RobbyOrderData : global::UnityEngine.ScriptableObject
        {
            public RobbyOrderData(nint pointer) : base(pointer) { }
            public RobbyOrderData() : base(global::System.IntPtr.Zero) { }
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gameplay.Robby.RobbyGetOrder> _getItemOrders;
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gameplay.Robby.RobbyBuildOrder> _buildItemOrders;
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gameplay.Robby.RobbyStayOrder> _stayOrders;
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gameplay.Robby.RobbyClearOrder> _clearAreaOrders;
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gameplay.Robby.RobbyMaintainOrder> _maintainOrders;
        }
        public partial class RunningRobbyOrder
        {
            public global::Sons.Gameplay.Robby.RobbyOrder _order;
        }
        public partial class RobbyGetOrder
        {
            public string _itemType;
            public float _expireTimeMinutes;
            public bool _checkCompleteOnDrop;
        }
    }
}
