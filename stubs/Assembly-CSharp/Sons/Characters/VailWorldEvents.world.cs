// Stand-in for Assembly-CSharp (Sons.Characters.VailWorldEvents): the queued-event fields the NPC party hook reads; plain fields.
#nullable disable
namespace Sons.Characters
{
    public partial class VailWorldEvents
    {
        public partial class QueuedEvent
        {
            public global::Sons.Characters.VailWorldEventData.EventBase _event;
            public int day;
            public float _startTimeInHours;
            public global::UnityEngine.Transform _forceTarget;
        }
    }
}
