// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputAction.Dispose): only the members Dortelio calls.
namespace UnityEngine.InputSystem;

public partial class InputAction : IDisposable
{
    /// <summary>Disables the action; it is not used afterwards.</summary>
    public void Dispose() => Disable();
}
