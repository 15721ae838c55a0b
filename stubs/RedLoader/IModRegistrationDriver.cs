// Stand-in for RedLoader (RedLoader.IModRegistrationDriver, the fork's registration seam): only the members Dortelio calls.
namespace RedLoader;

/// <summary>
/// Registers, initializes and unregisters one mod on behalf of ModBase. Callbacks is the list of
/// undo actions of the current registration; it also identifies that registration.
/// </summary>
public partial interface IModRegistrationDriver
{
    List<Action>? Callbacks { get; }

    bool IsActive(List<Action>? callbacks);

    bool Register();

    void InitializeMod();

    void Unregister(string reason, bool silent);
}
