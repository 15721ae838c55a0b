/*
 * Plays the hard-surface impact sound of physics objects at the collision's contact point. A
 * prefix and postfix around OnCollisionEnter store the current instance and Collision in a
 * thread-static slot and restore the previous value afterwards, so nested calls unwind correctly.
 * A last-priority prefix on TryTriggerHardSurfaceImpact runs its own checks in TriggerImpact and
 * always skips the original. ImpactPosition reads the stored collision to pick the contact nearest
 * the object, falling back to the collider's closest point or to the object's position.
 * Registration runs once, and every patch is undone if any step throws.
 */
#pragma warning disable RLBETA1010

using System;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Sons;
using Sons.Gameplay;
using Sons.Items.Core;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Loader;

// Contact-aware impact audio. The hard-surface impact is played at the point
// where the collision touched the struck collider instead of at the object's
// own position.
internal static class ImpactAudioPatch
{
    private static int _installationAttempted;
    private static int _reportedFailure;
    /// <summary>
    /// Context of the OnCollisionEnter call now running on this thread. Outside such a call it
    /// holds the default, a null Collision, so ImpactPosition uses its fallbacks.
    /// </summary>
    [ThreadStatic] private static CollisionContext _collision;

    internal static void InstallHarmonyPatch(
        HarmonySupportSnapshot support,
        Action<string>? warning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support is null || !support.SafeForHarmonyPatches)
        {
            warning?.Invoke("Impact audio fix is unavailable: Harmony support is not ready.");
            return;
        }

        var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-impact-audio");
        try
        {
            if (!GameBuild.IsRecognized)
            {
                if (!GameBuild.IsDedicatedServer)
                {
                    warning?.Invoke(
                        "Impact audio fix skipped for an unrecognized game build; " +
                        "native impact audio remains unchanged.");
                }

                return;
            }

            var collision = AccessTools.Method(
                typeof(ObjectPhysicsInteractionSfx),
                nameof(ObjectPhysicsInteractionSfx.OnCollisionEnter),
                new[] { typeof(Collision) })
                ?? throw new MissingMethodException(
                    nameof(ObjectPhysicsInteractionSfx.OnCollisionEnter));
            var method = AccessTools.Method(
                typeof(ObjectPhysicsInteractionSfx),
                nameof(ObjectPhysicsInteractionSfx.TryTriggerHardSurfaceImpact),
                new[] { typeof(Collider) })
                ?? throw new MissingMethodException(
                    nameof(ObjectPhysicsInteractionSfx.TryTriggerHardSurfaceImpact));

            harmony.Patch(
                collision,
                prefix: new HarmonyMethod(
                    typeof(ImpactAudioPatch),
                    nameof(BeforeCollision)),
                postfix: new HarmonyMethod(
                    typeof(ImpactAudioPatch),
                    nameof(AfterCollision)));

            // Priority.Last makes this prefix run after other prefixes, so a cancellation by any
            // of them is seen through __runOriginal.
            harmony.Patch(
                method,
                prefix: new HarmonyMethod(
                    typeof(ImpactAudioPatch),
                    nameof(BeforeImpact))
                {
                    priority = Priority.Last
                });

            RuntimeEntryPoint.LogSource?.LogInfo(
                "Contact-aware impact audio fix registered for the recognized game build.");
        }
        catch (Exception error)
        {
            // Prefixes already applied are undone too, so a failed registration
            // leaves native impact audio unchanged.
            harmony.UnpatchSelf();
            warning?.Invoke("Impact audio fix registration did not complete: " + error);
        }
    }

    private static void BeforeCollision(
        ObjectPhysicsInteractionSfx __instance,
        Collision __0,
        out CollisionContext __state)
    {
        // The previous context is saved in __state and handed back by the postfix.
        __state = _collision;
        _collision = new CollisionContext
        {
            Owner = __instance.Pointer,
            Collision = __0
        };
    }

    private static void AfterCollision(CollisionContext __state)
    {
        _collision = __state;
    }

    private static bool BeforeImpact(
        ObjectPhysicsInteractionSfx __instance,
        Collider __0,
        bool __runOriginal)
    {
        // When an earlier prefix cancelled the call, this one plays nothing and keeps the call
        // cancelled.
        if (!__runOriginal)
        {
            return false;
        }

        try
        {
            TriggerImpact(__instance, __0);
        }
        catch (Exception error)
        {
            // Only the first exception is logged; the original is still skipped, so a failing
            // contact stays silent.
            if (Interlocked.Exchange(ref _reportedFailure, 1) == 0)
            {
                try
                {
                    RuntimeEntryPoint.LogSource?.LogWarning(
                        "Impact audio could not be played for a contact: " + error);
                }
                catch (Exception)
                {
                }
            }
        }

        // Returning false always skips the original, since TriggerImpact takes its place.
        return false;
    }

    private static void TriggerImpact(
        ObjectPhysicsInteractionSfx source,
        Collider collider)
    {
        // A missing rigidbody is revalidated once; if it is still missing, the component disables
        // itself.
        Rigidbody? rigidbody = source._rigidBody;
        if (!rigidbody)
        {
            source.ValidateRigidBody();
            rigidbody = source._rigidBody;
            if (!rigidbody)
            {
                source.enabled = false;
                return;
            }
        }

        // A missing collider, or one on the rigidbody's own object, is ignored.
        if (!collider ||
            collider.gameObject == rigidbody.gameObject)
        {
            return;
        }

        // A kinematic or sleeping body resets the contact count and plays nothing.
        if (rigidbody.isKinematic || rigidbody.IsSleeping())
        {
            source._contactPointCount = 0;
            return;
        }

        var contact = collider.gameObject;
        // Contacts under a DisableSlideSFX component are not added to _contactPointCount but can
        // still play an impact.
        if (!contact.GetComponentInParent<DisableSlideSFX>())
        {
            source._contactPointCount++;
        }

        // Nothing plays while _inWaterCount is positive.
        if (source._inWaterCount > 0)
        {
            return;
        }

        // Squared speeds are compared, so no square root is needed. With a threshold of 2, any
        // sqrMagnitude below 4 is silent, and both the live velocity and the refreshed cache must
        // reach it.
        var threshold = source._requiredVelocityToTriggerSfx;
        var thresholdSquared = threshold * threshold;
        var velocity = rigidbody.velocity;
        var speedSquared = velocity.sqrMagnitude;
        if (speedSquared < thresholdSquared)
        {
            return;
        }

        source.RefreshVelocityCache();
        if (source._velocitySqrMagnitudeCache < thresholdSquared)
        {
            return;
        }

        var data = source._physicsSfxData;
        string eventPath;
        // Wood surfaces use the wood event without a layer check. Other surfaces must be in the
        // subtle-impact mask: for example, layer 9 is tested as bit 1 << 9 = 512.
        if (UnderfootSurfaceDetector.GetSurfaceType(collider) ==
            UnderfootSurfaceDetector.SurfaceType.Wood)
        {
            eventPath = data._woodImpact;
        }
        else
        {
            if ((data._subtleImpactSfxLayerMask.value & (1 << contact.layer)) == 0)
            {
                return;
            }

            eventPath = data._subtleImpact;
            // For items, the subtle event becomes MouseoverEventPath followed by the item's name,
            // and nothing plays when the item data is missing.
            if (source._isAnItem)
            {
                var itemData = source.GetItemData();
                if (!itemData)
                {
                    return;
                }

                eventPath = ObjectPhysicsInteractionSfx.MouseoverEventPath + itemData._name;
            }
        }

        source.PlayEvent(eventPath, ImpactPosition(source, collider));
    }

    // The contact point Unity already computed for this very contact, so the
    // sound comes from the surface being struck and not from wherever the
    // rigidbody's pivot happens to sit.
    private static Vector3 ImpactPosition(
        ObjectPhysicsInteractionSfx source,
        Collider collider)
    {
        var position = source.transform.position;
        var collision = _collision.Collision;
        var colliderPointer = collider.Pointer;
        // The stored collision is read only when it belongs to this instance and its collider
        // matches the one passed in, both compared by native pointer, so a collision from another
        // call is never used.
        if (_collision.Owner == source.Pointer &&
            collision is not null &&
            collision.collider is not null &&
            collision.collider.Pointer == colliderPointer)
        {
            var best = position;
            var bestDistance = float.PositiveInfinity;
            var count = collision.contactCount;
            for (var index = 0; index < count; index++)
            {
                var contact = collision.GetContact(index);
                // A contact qualifies when either of its two colliders is the struck collider.
                if ((contact.otherCollider is null ||
                     contact.otherCollider.Pointer != colliderPointer) &&
                    (contact.thisCollider is null ||
                     contact.thisCollider.Pointer != colliderPointer))
                {
                    continue;
                }

                var point = contact.point;
                var distance = (point - position).sqrMagnitude;
                // Non-finite distances are skipped. If no contact qualifies, bestDistance stays
                // infinite and the code falls through to the fallbacks.
                if (float.IsFinite(distance) && distance < bestDistance)
                {
                    best = point;
                    bestDistance = distance;
                }
            }

            if (float.IsFinite(bestDistance))
            {
                return best;
            }
        }

        // Without a usable contact, ClosestPoint is used for box, sphere, capsule and convex mesh
        // colliders. Any other collider, such as a concave mesh, falls back to the object's
        // position.
        if (collider.TryCast<BoxCollider>() is not null ||
            collider.TryCast<SphereCollider>() is not null ||
            collider.TryCast<CapsuleCollider>() is not null)
        {
            return collider.ClosestPoint(position);
        }

        var mesh = collider.TryCast<MeshCollider>();
        return mesh is not null && mesh.convex
            ? collider.ClosestPoint(position)
            : position;
    }

    /// <summary>
    /// Owner holds the native pointer, so it is compared by value rather than by managed reference.
    /// </summary>
    private struct CollisionContext
    {
        internal IntPtr Owner;
        internal Collision? Collision;
    }
}
