// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.PersistentListenerMode): what a serialized listener passes.
namespace UnityEngine.Events;

public enum PersistentListenerMode
{
    EventDefined = 0,
    Void = 1,
    Object = 2,
    Int = 3,
    Float = 4,
    String = 5,
    Bool = 6,
}
