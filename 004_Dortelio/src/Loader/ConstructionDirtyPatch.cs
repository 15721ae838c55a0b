/*
 * Keeps a hash-set index of the construction dirty-structure list so that, once the list holds 64
 * or more entries, a structure already in it is not added a second time. InstallHarmonyPatch runs
 * once, verifies the game build and hooks three native methods. A prefix on SetStructureDirty
 * consults and maintains the index. Postfixes on the cache-clear and last-update methods, plus a
 * scene-change handler, throw the index away. The index, the list it mirrors and that list's
 * version are static state used only on the installing thread, and any exception inside a hook
 * calls Disable, after which every hook falls through to native code.
 */
using System;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Construction;
using UnityEngine;

namespace Dortelio.Loader
{
    internal static class ConstructionDirtyPatch
    {
        /// <summary>
        /// Lists shorter than this go through the native method unchanged and the index is dropped;
        /// at 64 or more entries, membership is answered by the hash set.
        /// </summary>
        private const int MinimumIndexedCount = 64;
        /// <summary>
        /// Swapped from 0 to 1 atomically, so only the first install call does any work; later
        /// calls return at once, even after a failed first attempt.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// Managed thread id recorded at install; both hooks do nothing on other threads, because
        /// the index is shared static state with no lock.
        /// </summary>
        private static int _ownerThread;
        private static bool _enabled;
        /// <summary>
        /// Native list the index was built from, compared by pointer; null marks the index as
        /// stale, so the next handled call rebuilds it.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<IStructure> _indexedList;
        private static Il2CppSystem.Collections.Generic.HashSet<IStructure> _index;
        /// <summary>
        /// List _version seen when the index last matched the list; a mismatch means the list
        /// changed outside this patch, so the index is rebuilt from scratch.
        /// </summary>
        private static int _indexedVersion;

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
                        "Construction dirty-cache optimization is unavailable: Harmony support is not ready.");
                }

                return;
            }

            try
            {
                // A recognized dedicated-server build is skipped silently; any other unknown build
                // gets a warning, and neither is patched.
                if (!GameBuild.IsRecognized)
                {
                    if (!GameBuild.IsDedicatedServer && warning != null)
                    {
                        warning(
                            "Construction dirty-cache optimization skipped for an unrecognized game build.");
                    }

                    return;
                }

                // Each lookup throws MissingMethodException when its target is absent, so a
                // missing method reaches the catch below before any patch is applied, and _enabled
                // stays false.
                var setDirty = AccessTools.Method(
                    typeof(Construction.RuntimeStructureDatabase),
                    nameof(Construction.RuntimeStructureDatabase.SetStructureDirty),
                    new[] { typeof(Construction.IStructure), typeof(bool) })
                    ?? throw new MissingMethodException(nameof(
                        Construction.RuntimeStructureDatabase.SetStructureDirty));
                MethodInfo clearCache = AccessTools.Method(
                    typeof(Construction.RuntimeStructureDatabase),
                    nameof(Construction.RuntimeStructureDatabase.ClearDirtiedStructuresCache))
                    ?? throw new MissingMethodException(nameof(
                        Construction.RuntimeStructureDatabase.ClearDirtiedStructuresCache));
                MethodInfo preUpdate = AccessTools.Method(
                    typeof(Construction.RuntimeStructureDatabase),
                    "Endnight_Animation_ILastUpdateProxyReceiver_LastUpdate")
                    ?? throw new MissingMethodException(
                        "Endnight_Animation_ILastUpdateProxyReceiver_LastUpdate");

                var harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-construction-dirty-cache");
                var cleared = new HarmonyMethod(
                    typeof(ConstructionDirtyPatch),
                    nameof(AfterCacheCleared));
                // Both the explicit cache clear and the last-update callback drop the index, so it
                // cannot keep describing list contents from before a native clear.
                harmony.Patch(clearCache, postfix: cleared);
                harmony.Patch(preUpdate, postfix: cleared);
                // Last priority runs this prefix after the other prefixes, so __runOriginal
                // already shows whether one of them chose to skip the native method.
                harmony.Patch(
                    setDirty,
                    prefix: new HarmonyMethod(typeof(ConstructionDirtyPatch), nameof(BeforeSetDirty))
                    {
                        priority = Priority.Last,
                    });
                // The owner thread is recorded before _enabled turns true, so no hook can act
                // while it still holds a stale thread id.
                _ownerThread = Environment.CurrentManagedThreadId;
                Dortelio.Sons.GameRuntime.SceneChanged += _ => AfterCacheCleared();
                _enabled = true;
                RuntimeEntryPoint.LogSource?.LogInfo(
                    "Construction dirty-cache optimization registered for the recognized game build.");
            }
            catch (Exception ex)
            {
                _enabled = false;
                if (warning != null)
                {
                    warning(
                        "Construction dirty-cache optimization registration did not complete: " +
                        ex);
                }
            }
        }

        /// <summary>
        /// Prefix for SetStructureDirty(structure, flag): returning true lets the native method
        /// run, and returning false skips it. Only calls with the flag true, made on the owner
        /// thread outside save loading, against a live dirty list of at least 64 entries are
        /// handled here.
        /// </summary>
        private static bool BeforeSetDirty(
            Construction.IStructure __0,
            ref bool __1,
            bool __runOriginal)
        {
            if (!__runOriginal || !__1 || !_enabled ||
                Environment.CurrentManagedThreadId != _ownerThread)
            {
                return true;
            }

            try
            {
                if (Construction.RuntimeStructureDatabase.IsLoadingSave)
                {
                    return true;
                }

                Il2CppSystem.Collections.Generic.List<Construction.IStructure> list =
                    Construction.RuntimeStructureDatabase.DirtiedStructureCache;
                if (list == null || list.WasCollected)
                {
                    return true;
                }

                int count = list.Count;
                if (count < MinimumIndexedCount)
                {
                    // The index is dropped here so that a stale copy is never reused once the list
                    // grows past the threshold again.
                    AfterCacheCleared();
                    return true;
                }

                int version = list._version;
                // The index is rebuilt when none exists, when the game has swapped in a different
                // list object, or when the list's _version has moved since the last sync, for
                // example after native code appended an item.
                if (_indexedList == null ||
                    _indexedList.Pointer != list.Pointer ||
                    _indexedVersion != version)
                {
                    if (_index == null)
                    {
                        _index = new Il2CppSystem.Collections.Generic.HashSet<Construction.IStructure>();
                    }
                    _index.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        _index.Add(list[i]);
                    }

                    _indexedList = list;
                    _indexedVersion = version;
                }

                // HashSet.Add returns false for a structure already in the list, and skipping the
                // native method then leaves the list without a second copy.
                if (!_index.Add(__0))
                {
                    return false;
                }

                // The structure is appended here instead, and the flag argument is cleared so the
                // native method runs with false. The version read after Add keeps the index
                // current: a list at version 7 moves to 8, and 8 is stored, so the next call does
                // not rebuild.
                list.Add(__0);
                __1 = false;
                _indexedVersion = list._version;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure turns the patch off and lets this call run natively.
                Disable(ex);
                return true;
            }
        }

        /// <summary>
        /// Drops the index so that the next handled call rebuilds it from the list. Does nothing
        /// off the owner thread or when no index is held.
        /// </summary>
        private static void AfterCacheCleared()
        {
            if (!_enabled || Environment.CurrentManagedThreadId != _ownerThread ||
                _indexedList == null)
            {
                return;
            }

            try
            {
                // _index is non-null here, because _indexedList is assigned only after _index
                // exists, and Disable clears both of them.
                _index.Clear();
                _indexedList = null;
            }
            catch (Exception ex)
            {
                Disable(ex);
            }
        }

        /// <summary>
        /// Turns the optimization off for good: nothing in this class sets _enabled back to true,
        /// so from then on every hook returns early. Logging errors are swallowed because this runs
        /// inside hook catch blocks.
        /// </summary>
        private static void Disable(Exception error)
        {
            _enabled = false;
            _indexedList = null;
            _index = null;
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Construction dirty-cache optimization disabled; native processing retained: " +
                    error);
            }
            catch
            {
            }
        }
    }
}
