/*
 * Computes the structure placement-space check itself in place of the native
 * CheckIfPlacementSpaceIsValid. When an overlap query fills the result buffer, the buffer is grown
 * and the query run again. InstallHarmonyPatch runs once, verifies the game build and attaches a
 * prefix; that prefix stores the answer from CheckPlacementSpace and skips the native method.
 * CheckPlacementSpace sizes an oriented box for each collider of the node from the active recipe,
 * queries overlaps with the operation's shared buffer and passes each hit to the native per-hit
 * validator. Any exception rejects the placement.
 */
using System;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using TheForest.Player.Actions;
using UnityEngine;
using Sons.Crafting.Structures;

namespace Dortelio.Loader
{
    internal static class PlacementCollisionPatch
    {
        /// <summary>
        /// Set to 1 atomically by the first install call, so later calls return at once.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// Set to 1 by the first failed check, so a failure is logged once per process however many
        /// placements fail.
        /// </summary>
        private static int _reportedFailure;

        internal static void InstallHarmonyPatch(
            HarmonySupportSnapshot support,
            Action<string> warning)
        {
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            {
                return;
            }

            if (support == null || !support.SafeForHarmonyPatches)
            {
                if (warning != null)
                {
                    warning(
                        "Placement collision fix is unavailable: Harmony support is not ready.");
                }

                return;
            }

            try
            {
                // Dedicated-server builds are skipped silently; other unknown builds get a warning
                // and keep the native check.
                if (!GameBuild.IsRecognized)
                {
                    if (!GameBuild.IsDedicatedServer && warning != null)
                    {
                        warning(
                            "Placement collision fix skipped for an unrecognized game build; " +
                            "native placement remains unchanged.");
                    }

                    return;
                }

                // Resolved by name and exact parameter list; a missing overload throws into the
                // catch below, so nothing is patched.
                MethodInfo target = AccessTools.Method(
                    typeof(
                        PlayerStructurePlaceAction.SinglePlaceOperation),
                    "CheckIfPlacementSpaceIsValid",
                    new[]
                    {
                        typeof(StructureCraftingNode),
                        typeof(float),
                    }) ?? throw new MissingMethodException(
                        typeof(PlayerStructurePlaceAction.SinglePlaceOperation).FullName,
                        "CheckIfPlacementSpaceIsValid");

                // Last priority runs this after other prefixes, so __runOriginal shows whether one
                // of them already skipped the native method.
                var prefix = new HarmonyMethod(
                    typeof(PlacementCollisionPatch),
                    nameof(BeforeCheck))
                {
                    priority = Priority.Last
                };

                new Harmony(
                        "com.solmerel.sotf.endnightloader.sons-placement-collisions")
                    .Patch(target, prefix: prefix);
                RuntimeEntryPoint.LogSource?.LogInfo(
                    "Placement collision buffer fix registered for the recognized game build.");
            }
            catch (Exception ex)
            {
                if (warning != null)
                {
                    warning(
                        "Placement collision fix registration did not complete: " +
                        ex);
                }
            }
        }

        /// <summary>
        /// Always returns false, so the native check never runs from here. __result receives the
        /// computed answer, or stays false when computing it throws.
        /// </summary>
        private static bool BeforeCheck(
            PlayerStructurePlaceAction.SinglePlaceOperation __instance,
            StructureCraftingNode __0,
            float __1,
            bool __runOriginal,
            ref bool __result)
        {
            // When an earlier prefix already skipped the native method, the __result it chose is
            // left untouched.
            if (!__runOriginal)
            {
                return false;
            }

            // Set first so that an exception below leaves the placement rejected.
            __result = false;
            try
            {
                __result = CheckPlacementSpace(__instance, __0, __1);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later failures still reject the placement,
                // without a message.
                if (Interlocked.Exchange(ref _reportedFailure, 1) == 0)
                {
                    try
                    {
                        RuntimeEntryPoint.LogSource?.LogWarning(
                            "Placement collision check failed; this placement was rejected: " + ex);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The first non-null recipe wins, checked in the order dynamic override, screw override,
        /// freeform override, then the base recipe.
        /// </summary>
        private static StructureRecipe Recipe(
            PlayerStructurePlaceAction.SinglePlaceOperation operation)
        {
            return operation._dynamicOverrideRecipe ??
                   operation._screwOverrideRecipe ??
                   operation._freeformOverrideRecipe ??
                   operation._recipe;
        }

        /// <summary>
        /// Returns true only when every overlap found for every collider of the node passes the
        /// native per-hit validator, so a node with no colliders passes. foundationHeight affects
        /// only colliders that are auto-foundation extend triggers.
        /// </summary>
        private static bool CheckPlacementSpace(
            PlayerStructurePlaceAction.SinglePlaceOperation operation,
            StructureCraftingNode node,
            float foundationHeight)
        {
            Il2CppSystem.Collections.Generic.List<BoxCollider> colliders = node.GetColliders();
            // Null when the node has no extend-trigger provider or the provider yields nothing;
            // then no collider is treated as an auto-foundation trigger.
            Il2CppSystem.Collections.Generic.IEnumerable<BoxCollider> autoFoundationTriggers = node.GetComponent<IAutoFoundationExtendTriggersProvider>()
                ?.GetExtendTriggers()
                ?.Cast<Il2CppSystem.Collections.Generic.IEnumerable<BoxCollider>>();
            StructureRecipe recipe = Recipe(operation);
            // freeForm and scale are decided once, from the recipe chosen at entry, and are not
            // re-read for each collider.
            bool freeForm = recipe._useFreeFormStructures &&
                            recipe._category == StructureRecipe.CategoryType.FreeFormNode;
            // Default scale is 1 for auto-foundation recipes, 1.2 for free-form nodes and 0.7
            // otherwise; an override placement size replaces whichever of these applied.
            float scale = recipe._autoFoundation ? 1f : freeForm ? 1.2f : 0.7f;
            Transform transform = node.transform;
            if (recipe._useOverridePlacementSize)
            {
                scale = recipe._overridePlacementSize;
            }

            // Read the recipe state on each pass: the native method stores the override
            // selected for the exact matched buildable before checking collision.
            Il2CppSystem.Collections.Generic.List<BoxCollider>.Enumerator colliderEnumerator = colliders.GetEnumerator();
            while (colliderEnumerator.MoveNext())
            {
                BoxCollider collider = colliderEnumerator.Current;
                Vector3 size = collider.size;
                // Width and depth always scale, while height scales and the box rises by 0.1 only
                // on non-free-form nodes. With scale 0.7, a 2 by 3 by 4 collider becomes 1.4 by
                // 2.1 by 2.8 and is lifted by 0.1.
                size.z *= scale;
                size.x *= scale;
                float heightOffset = 0f;
                if (!freeForm)
                {
                    size.y *= scale;
                    heightOffset = 0.1f;
                }

                bool isAutoFoundationCollider = Recipe(operation)._autoFoundation &&
                                                autoFoundationTriggers != null &&
                                                Il2CppSystem.Linq.Enumerable.Contains(
                                                    autoFoundationTriggers,
                                                    collider);
                if (isAutoFoundationCollider)
                {
                    // Extend triggers are narrowed by 0.75 on x and z, made taller by any
                    // foundation height above 0.65, and moved down by half the foundation height,
                    // then 0.3 back up. For foundationHeight 2, the height grows by 1.35 and the
                    // offset is -1 + 0.3 = -0.7; for 0.5, the clearance clamps to 0 and the offset
                    // is 0.05.
                    float foundationClearance = foundationHeight - 0.65f;
                    if (0f > foundationClearance)
                    {
                        foundationClearance = 0f;
                    }

                    size.z -= 0.75f;
                    size.y += foundationClearance;
                    size.x -= 0.75f;
                    heightOffset = foundationHeight * -0.5f;
                    heightOffset += 0.3f;
                }

                Quaternion orientation = transform.rotation;
                // The offset is added in the collider's local space before rotation, so on a
                // tilted node the box moves along the node's own up axis.
                Vector3 center = transform.position +
                                 orientation * (collider.center + Vector3.up * heightOffset);
                Vector3 halfExtents = size * 0.5f;
                // Half extents shrink by the operation's bounds threshold; a threshold of 0.1
                // keeps 90 percent of each half extent.
                halfExtents *= 1f - operation._placementBoundsThreshold;

                int layerMask = operation.GetOverlapsLayerMask();
                var results = operation._overlapCastResults;
                // An absent or empty buffer throws instead of being queried, because doubling a
                // length of zero would never grow it.
                if (results == null || results.Length == 0)
                {
                    throw new InvalidOperationException(
                        "The placement overlap buffer is unavailable.");
                }

                // Grow the buffer and query again when it was filled completely,
                // instead of mistaking truncation for a miss.
                int count;
                while (true)
                {
                    count = UnityEngine.Physics.OverlapBoxNonAlloc(
                        center,
                        halfExtents,
                        results,
                        orientation,
                        layerMask);
                    // A count below the buffer length means every hit fit. A count equal to it may
                    // mean hits were cut off, so the buffer is doubled, for example from 8 to 16,
                    // and the same box is queried again.
                    if (count < results.Length)
                    {
                        break;
                    }

                    // The grown buffer is written back to the operation, so later queries start at
                    // the larger size. Checked arithmetic turns an overflowing length into an
                    // exception, which rejects the placement.
                    results = new Il2CppReferenceArray<Collider>(checked(results.Length * 2));
                    operation._overlapCastResults = results;
                }

                recipe = Recipe(operation);
                // The tag blacklist is passed only when the recipe enables tag filtering;
                // otherwise null goes to the validator.
                Il2CppSystem.Collections.Generic.IReadOnlyList<int> blacklist =
                    recipe._useGameObjectTagBlackListFilter
                        ? recipe._gameObjectTagBlackListIds?.Cast<Il2CppSystem.Collections.Generic.IReadOnlyList<int>>()
                        : null;
                for (int index = 0; index < count; index++)
                {
                    // The first hit the native validator refuses rejects the whole placement, and
                    // no further colliders are checked.
                    if (!operation.Method_Private_Boolean_Collider_Boolean_IReadOnlyList_1_Int32_0(
                            results[index],
                            isAutoFoundationCollider,
                            blacklist))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
