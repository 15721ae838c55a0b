/*
 * A Unity component registered into IL2CPP that forwards its fixed-update, root-motion, update,
 * disable and destroy callbacks to a single bound PlayerClimbMotor. After Unbind it is retired for
 * good and forwards nothing more.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class PlayerClimbDriver(IntPtr pointer) : MonoBehaviour(pointer)
{
    private PlayerClimbMotor _motor;
    private bool _retired;

    [HideFromIl2Cpp]
    internal void Bind(PlayerClimbMotor motor)
    {
        // A receiver binds at most once, and never after retirement or to a null or already
        // disposed motor.
        if (_retired || _motor != null || motor == null || motor.IsDisposed)
        {
            throw new InvalidOperationException(
                "A climb receiver cannot be rebound or attached to a retired motor.");
        }

        _motor = motor;
    }
    [HideFromIl2Cpp]
    internal bool IsBoundTo(PlayerClimbMotor motor) =>
        !_retired && motor != null && ReferenceEquals(_motor, motor);
    [HideFromIl2Cpp]
    internal void Unbind(PlayerClimbMotor motor)
    {
        if (!ReferenceEquals(_motor, motor))
        {
            return;
        }

        _retired = true; // A destroyed object never becomes reusable.
        _motor = null;
    }

    private void FixedUpdate() => _motor?.FixedTick();
    private void OnAnimatorMove() => _motor?.AnimatorMove();
    private void Update() => _motor?.UpdateTick();
    private void OnDisable() => _motor?.DriverDisabled();
    private void OnDestroy() => _motor?.Dispose();
}
