// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputActionPhase): where an action is in its cycle.
namespace UnityEngine.InputSystem;

public enum InputActionPhase
{
    Disabled = 0,
    Waiting = 1,
    Started = 2,
    Performed = 3,
    Canceled = 4,
}
