// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityEventCallState): when a serialized listener runs.
namespace UnityEngine.Events;

public enum UnityEventCallState
{
    Off = 0,
    EditorAndRuntime = 1,
    RuntimeOnly = 2,
}
