/*
 * Forwards Unity collision callbacks from the object it sits on to the owning movement component,
 * which handles them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using RedLoader;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class PlayerSwimCollisionReceiver : MonoBehaviour
{
    internal PlayerGroundMovement Owner;

    public PlayerSwimCollisionReceiver(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Each phase passes its own code: 0 for enter, 1 for stay and 2 for exit. While Owner is null,
    /// the event is dropped.
    /// </summary>
    public void OnCollisionEnter(Collision collision) => Owner?.ReceiveSwimCollision(collision, 0);

    public void OnCollisionStay(Collision collision) => Owner?.ReceiveSwimCollision(collision, 1);

    public void OnCollisionExit(Collision collision) => Owner?.ReceiveSwimCollision(collision, 2);
}
