/*
 * Session hook state, adding Recovering and Suspended to the usual five hook states.
 */
namespace Dortelio.Sons;

public enum ServerSessionHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Recovering,
    Suspended,
    Failed
}
