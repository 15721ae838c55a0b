/*
 * Outcomes of a world locator change request. Queued is value 0 and the default.
 */
using System.Diagnostics.CodeAnalysis;

using UnityEngine;

namespace Dortelio.Sons;

public enum WorldLocatorChangeStatus
{
    Queued,
    Unavailable,
    WrongThread,
    InvalidState,
    NotServer,
    NotReady,
    ReadUnavailable,
    LocatorNotObserved,
    Failed,
    SendUncertain
}
