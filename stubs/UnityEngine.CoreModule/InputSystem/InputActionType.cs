// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputActionType): kinds of action.
namespace UnityEngine.InputSystem;

public enum InputActionType
{
    Value = 0,
    Button = 1,
    PassThrough = 2,
}
