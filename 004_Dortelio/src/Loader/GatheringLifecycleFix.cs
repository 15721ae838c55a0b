/*
 * Replaces the teardown of a player's gathering action while the game is quitting. A Harmony
 * prefix on OnDestroy clears both hands locally and, where the network state still allows it,
 * replicates the empty hands over Bolt, then skips the original OnDestroy. Installation runs once
 * and needs ready Harmony support and a recognized build. On any failure _enabled stays false, so
 * the prefix always defers to native behavior.
 */
#pragma warning disable RLBETA1010

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Bolt;
using HarmonyLib;
using Sons.Save;
using TheForest.Player.Actions;
using TheForest.Utils;

namespace Dortelio.Loader;

// Detach a multiplayer gatherer's held items while the game is quitting. The
// release is replicated only for a local gatherer whose player entity is still
// attached with a native serializer; otherwise the network write is skipped.
internal static class GatheringLifecycleFix
{
    /// <summary>
    /// Set to 1 by the first install call, so later or overlapping calls return at once and the
    /// patch is registered at most once.
    /// </summary>
    private static int _installationAttempted;
    private static int _reportedFailure;
    /// <summary>
    /// Read by the prefix; true only after the patch was applied, and reset to false when
    /// registration throws.
    /// </summary>
    private static bool _enabled;

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string>? warning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support is null || !support.SafeForHarmonyPatches)
        {
            return;
        }

        var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-gathering-lifecycle");
        try
        {
            // An unrecognized build returns without a warning, leaving _enabled false.
            if (!GameBuild.IsRecognized)
            {
                return;
            }

            var destroy = AccessTools.DeclaredMethod(
                typeof(PlayerGatheringAction),
                nameof(PlayerGatheringAction.OnDestroy),
                Type.EmptyTypes)
                ?? throw new MissingMethodException(
                    nameof(PlayerGatheringAction) + "." +
                    nameof(PlayerGatheringAction.OnDestroy));

            harmony.Patch(
                destroy,
                prefix: new HarmonyMethod(
                    typeof(GatheringLifecycleFix),
                    nameof(BeforeDestroy)));

            _enabled = true;
        }
        catch (Exception error)
        {
            // Any patch already applied is removed; if unpatching itself throws, both the cleanup
            // error and the install error are reported.
            _enabled = false;
            try
            {
                harmony.UnpatchSelf();
            }
            catch (Exception cleanupError)
            {
                warning?.Invoke("Gathering lifecycle unpatch failed: " + cleanupError);
            }

            warning?.Invoke("Gathering lifecycle fix was not installed: " + error);
        }
    }

    [SuppressMessage(
        "Usage",
        "CA1031:Do not catch general exception types",
        Justification = "This prefix runs during native object teardown; the original destroy remains authoritative even if this read fails.")]
    private static bool BeforeDestroy(
        PlayerGatheringAction __instance,
        bool __runOriginal)
    {
        // A false __runOriginal means an earlier prefix already cancelled the original, so this
        // one does not step in.
        if (!_enabled || !__runOriginal || ReferenceEquals(__instance, null))
        {
            return true;
        }

        try
        {
            if (!GameState.IsQuitting)
            {
                return true;
            }
        }
        catch (Exception error)
        {
            // A failed read of the quitting flag is logged once and the native destroy runs.
            ReportFailure(error);
            return true;
        }

        // Both hands are cleared, right then left, and returning false skips the original
        // OnDestroy.
        ClearHand(__instance, PlayerGatheringAction.LocatorSide.Right);
        ClearHand(__instance, PlayerGatheringAction.LocatorSide.Left);
        return false;
    }

    private static void ClearHand(
        PlayerGatheringAction instance,
        PlayerGatheringAction.LocatorSide side)
    {
        // The local held-item state is reset first, regardless of the network checks that follow.
        instance.OnHeldItemChanged(
            side,
            GatheringPrefabsDefinition.Prefab.None);

        bool authorityReleased = false;
        try
        {
            // With no running Bolt session, or for a remote gatherer, the method returns here and
            // nothing is replicated.
            if (!BoltNetwork.isRunning || instance._isRemote)
            {
                return;
            }

            if (GameState.IsQuitting)
            {
                // The local player entity counts as released if the managed reference is null, its
                // native object was collected, Unity reports it destroyed, or it is no longer
                // attached.
                var localEntity = LocalPlayer.Entity;
                authorityReleased = ReferenceEquals(localEntity, null) ||
                    localEntity.WasCollected ||
                    !localEntity ||
                    !localEntity.isAttached;
                if (!authorityReleased)
                {
                    // An attached entity still counts as released when its inner entity or that
                    // entity's serializer is missing.
                    var entity = localEntity._entity;
                    authorityReleased = ReferenceEquals(entity, null) ||
                        ReferenceEquals(entity.Serializer, null);
                }
            }
        }
        catch (Exception error)
        {
            // After an exception, authorityReleased keeps whatever value it had, so replication
            // still goes ahead unless an earlier check had already marked the entity released.
            ReportFailure(error);
        }

        if (authorityReleased)
        {
            return;
        }

        instance.ReplicateHeldItem(
            side,
            GatheringPrefabsDefinition.Prefab.None);
    }

    private static void ReportFailure(Exception error)
    {
        // Only the first failure in this class is logged, and an exception from logging is
        // swallowed.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Gathering shutdown readiness could not be read; native behavior retained: " + error);
        }
        catch (Exception)
        {
        }
    }
}
