// Stand-in for Assembly-CSharp (Sons.Events.EventRegistry.SubscriberCallback): the callback made from a managed delegate, as the interop converts it.
#nullable disable
namespace Sons.Events
{
    public partial class EventRegistry
    {
        public partial class SubscriberCallback
        {
            public void Invoke(global::Il2CppSystem.Object value) => ((global::System.Action<global::Il2CppSystem.Object>)ManagedDelegate)?.Invoke(value);

            public static implicit operator SubscriberCallback(global::System.Action<global::Il2CppSystem.Object> managed) => managed == null ? null : Wrap<SubscriberCallback>(managed);
        }
    }
}
