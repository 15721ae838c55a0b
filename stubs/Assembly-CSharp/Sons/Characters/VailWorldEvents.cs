// Stand-in for Assembly-CSharp (Sons.Characters.VailWorldEvents): only the members Dortelio calls; the update runs the queued events, one that ran leaves the queue; no game logic.
#nullable disable
namespace Sons.Characters
{
    public partial class VailWorldEvents : global::UnityEngine.MonoBehaviour
    {
        public VailWorldEvents(nint pointer) : base(pointer) { }
        public VailWorldEvents() : base() { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Characters.VailWorldEvents.QueuedEvent> _queuedEvents;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() { if (_queuedEvents is null) return; foreach (var queued in _queuedEvents.ToArray()) if (RunEvent(queued._event, queued._startTimeInHours, queued.day, queued._forceTarget)) _queuedEvents.Remove(queued); }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool RunEvent(global::Sons.Characters.VailWorldEventData.EventBase arg0, float arg1, int arg2, global::UnityEngine.Transform arg3) { return arg0 != null; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RunEventNow(global::Sons.Characters.VailWorldEventData.EventBase arg0) {  }
        public partial class QueuedEvent : global::Il2CppSystem.Object
        {
            public QueuedEvent(nint pointer) : base(pointer) { }
            public QueuedEvent() : base(global::System.IntPtr.Zero) { }
        }
    }
}
