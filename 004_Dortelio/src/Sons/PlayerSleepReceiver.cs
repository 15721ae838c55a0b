/*
 * Bridges native sleep callbacks on a Unity component to the single PlayerSurvivalRuntime that
 * binds it; after Unbind the receiver is retired for good and forwards nothing.
 */
using Il2CppInterop.Runtime.Attributes;
using Sons.Gameplay;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Forwards the native sleep callbacks to the bound survival runtime.
/// </summary>
public sealed class PlayerSleepReceiver : MonoBehaviour
{
    private PlayerSurvivalRuntime? _owner;
    private bool _retired;

    /// <summary>
    /// Pointer constructor that Il2CppInterop needs to wrap the native object.
    /// </summary>
    public PlayerSleepReceiver(IntPtr pointer) : base(pointer)
    {
    }

    [HideFromIl2Cpp]
    internal void Bind(PlayerSurvivalRuntime owner)
    {
        // A receiver binds at most once: a retired receiver, an already-bound receiver, a null
        // owner or a disposed owner all make it throw.
        if (_retired || _owner != null || owner == null || owner.IsDisposed)
            throw new InvalidOperationException("A native actor sleep receiver cannot be rebound.");
        _owner = owner;
    }

    [HideFromIl2Cpp]
    internal bool IsBoundTo(PlayerSurvivalRuntime owner)
        => !_retired && ReferenceEquals(_owner, owner);

    [HideFromIl2Cpp]
    internal void Unbind(PlayerSurvivalRuntime owner)
    {
        // Only the bound owner can retire the receiver; calls from any other owner are ignored.
        if (!ReferenceEquals(_owner, owner)) return;

        _retired = true;
        _owner = null;
    }

    [HideFromIl2Cpp]
    internal void ReceiveDedicatedSleepFade(SleepingManager manager) =>
        _owner?.ReceiveDedicatedSleepFade(manager);

    /// <summary>
    /// Passes this component's native Pointer along with the sleep state, and does nothing once
    /// unbound.
    /// </summary>
    public void OnWentToSleep() => _owner?.ReceiveNativeSleep(Pointer, asleep: true);

    public void OnWokeUp() => _owner?.ReceiveNativeSleep(Pointer, asleep: false);

    /// <summary>
    /// Tells an owner that is still bound that this receiver is being destroyed.
    /// </summary>
    private void OnDestroy() => _owner?.SleepReceiverDestroyed();
}
