// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class Robby : global::UnityEngine.MonoBehaviour
    {
        public Robby(nint pointer) : base(pointer) { }
        /// <summary>
        /// Wraps a null pointer, so no native object stands behind it. The Il2CppInterop
        /// parameterless constructor allocates a new native object instead.
        /// </summary>
        public Robby() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Gameplay.Robby.RobbyOrderData _orderData;
        public global::Sons.Gameplay.Robby.RunningRobbyOrder _activeOrder;
        public global::Sons.Ai.Vail.VailControllerOverride _activeOverride;
        public global::Sons.Ai.Vail.VailControllerOverride _currentOrderOverride;
        public bool _waitingForOrders;
        public global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli _interactingPlayer;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ServerGiveOrders(global::Sons.Gameplay.Robby.OrderType arg0, int arg1, int arg2, global::UnityEngine.Transform arg3) {  }
        public global::UnityEngine.MonoBehaviour _orderCompleteStimuliInstance;
        public global::UnityEngine.Component _followTransform;
        public global::Sons.Ai.Vail.StimuliTypes.RobbyDropStimuli _dropStimuliInstance;
        public global::Sons.Ai.Vail.VailActor _actor;
        public global::Sons.Gameplay.Robby.InjuredState _injuredState;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDestroy() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FindChopTreeStimuli(global::UnityEngine.Vector3 arg0, float arg1, bool arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FindClearStumpStimuli(global::UnityEngine.Vector3 arg0, float arg1, bool arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetInjuredState(global::Sons.Gameplay.Robby.InjuredState arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ServerStartTakingOrders(global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnGiveOrderServer(global::Sons.Gameplay.Robby.OrderType arg0, int arg1, int arg2, global::UnityEngine.Transform arg3) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnGiveOrderServer(global::OrderType arg0, int arg1, int arg2, global::UnityEngine.Transform arg3) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RunOrder(global::Sons.Gameplay.Robby.RobbyOrder arg0, global::UnityEngine.Transform arg1, int arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StartFollowOrder(global::UnityEngine.Transform arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnOrderCompleted(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnOrderRefused(global::UnityEngine.Transform arg0) {  }
        public enum InjuredState
        {
            None,
        }
        public enum OrderType
        {
            Get,
            None,
            Follow,
            Attack,
            Build,
            Stay,
            ClearArea,
            MaintainBase,
        }
        public partial class RobbyBuildOrder : global::Sons.Gameplay.Robby.RobbyOrder
        {
            public RobbyBuildOrder(nint pointer) : base(pointer) { }
            public RobbyBuildOrder() : base(global::System.IntPtr.Zero) { }
        }
        public partial class RobbyClearOrder : global::Sons.Gameplay.Robby.RobbyOrder
        {
            public RobbyClearOrder(nint pointer) : base(pointer) { }
            public RobbyClearOrder() : base(global::System.IntPtr.Zero) { }
        }
        public partial class RobbyGetOrder : global::Sons.Gameplay.Robby.RobbyOrder
        {
            public RobbyGetOrder(nint pointer) : base(pointer) { }
            public RobbyGetOrder() : base(global::System.IntPtr.Zero) { }
            public bool _restartAfterExpire;
            public global::Sons.Ai.Vail.VailControllerOverride _controllerOverride;
        }
        public partial class RobbyMaintainOrder : global::Sons.Gameplay.Robby.RobbyOrder
        {
            public RobbyMaintainOrder(nint pointer) : base(pointer) { }
            public RobbyMaintainOrder() : base(global::System.IntPtr.Zero) { }
        }
        public partial class RobbyOrder : global::Il2CppSystem.Object
        {
            public RobbyOrder(nint pointer) : base(pointer) { }
            public RobbyOrder() : base(global::System.IntPtr.Zero) { }
            public string _itemName;
            public bool _enabled;
        }
        public partial class RobbyStayOrder : global::Sons.Gameplay.Robby.RobbyOrder
        {
            public RobbyStayOrder(nint pointer) : base(pointer) { }
            public RobbyStayOrder() : base(global::System.IntPtr.Zero) { }
        }
        public partial class RunningRobbyOrder : global::Il2CppSystem.Object
        {
            public RunningRobbyOrder(nint pointer) : base(pointer) { }
            public RunningRobbyOrder() : base(global::System.IntPtr.Zero) { }
            public float _startTime;
            public bool _receivedCompleted;
            public object _dropLocationType;
        }
    }
}
