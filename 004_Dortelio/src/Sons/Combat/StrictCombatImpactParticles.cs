/*
 * Shows short-lived local copies of a captured impact particle prefab and removes them later.
 * TryPresent, on the thread that first calls it, builds an inactive root at the impact point and
 * instantiates the prefab source under it. It activates the root only after rechecking the owner,
 * the prefab and the owned graph at each step; a failed check throws, and the partial graph is
 * destroyed. Tick, on that same thread, destroys effects that expired, were marked for removal or
 * lost their owner, and frees a slot once Unity reports the root gone. The shared _busy flag stops
 * either method from running inside the other.
 */
using System;
using System.Threading;
using UnityEngine;

namespace Dortelio.Sons.Combat
{
    internal static class StrictCombatImpactParticles
    {
        /// <summary>
        /// At most 32 effects exist at once, and a request that finds every slot taken is dropped.
        /// Each effect lives 2000 ms from creation.
        /// </summary>
        private const int MaximumEffects = 32;
        private const long LifetimeMs = 2000;
        private static readonly Effect[] Effects = new Effect[MaximumEffects];
        /// <summary>
        /// Managed id of the thread that first called TryPresent. It stays zero until then, so Tick
        /// does nothing before the first call.
        /// </summary>
        private static int _thread;
        private static bool _busy;

        internal static void TryPresent(
            StrictCombatClient owner,
            in StrictCombatImpactPresentation presentation,
            int frame)
        {
            if (_busy || owner == null ||
                !owner.IsCurrentImpactPresentation(presentation.Audio, frame))
            {
                return;
            }

            // Claims the thread with CompareExchange; calls from any other thread return without
            // doing anything.
            var requested = Environment.CurrentManagedThreadId;
            var previous = Interlocked.CompareExchange(ref _thread, requested, 0);
            if (previous != 0 && previous != requested)
            {
                return;
            }

            _busy = true;
            Effect effect = null;
            var created = false;
            try
            {
                var now = Environment.TickCount64;
                // Rejects a negative tick count, or one so large that adding the lifetime would
                // overflow.
                if (now < 0 || now > long.MaxValue - LifetimeMs ||
                    !StrictCombatImpactParticlePrefab.TryCapture(
                        presentation.Audio.Sound,
                        out var prefab) ||
                    !owner.TryReadImpactListenerPosition(out var listener))
                {
                    return;
                }

                var audio = presentation.Audio;
                // Compares squared distances in double, avoiding a square root. An impact 3 and 4
                // units away on two axes gives 25, which passes a maximum distance of 10 because
                // 25 ≤ 100.
                var deltaX = (double)audio.Position.X - listener.x;
                var deltaY = (double)audio.Position.Y - listener.y;
                var deltaZ = (double)audio.Position.Z - listener.z;
                if (deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ >
                    (double)prefab.MaximumDistance * prefab.MaximumDistance)
                {
                    return;
                }

                // The effect takes its slot before any object is made, so a graph left behind by a
                // failure can still be found and cleaned up by Tick.
                var slot = Array.FindIndex(Effects, value => value == null);
                if (slot < 0) return;
                effect = new Effect(owner, audio, prefab, now + LifetimeMs);
                Effects[slot] = effect;
                Require(owner.IsCurrentImpactPresentation(audio, frame) && prefab.IsCurrent());
                // Attempt flags are set before each creation call, so Tick and IsOwnedGraph treat
                // the object as possibly existing even if the call throws.
                effect.RootAttempted = true;
                effect.Root = new GameObject("Dortelio impact particles");
                Require(Live(effect.Root));
                effect.RootId = effect.Root.GetInstanceID();
                // The root stays inactive while the clone is added, so the clone does not wake or
                // play before the final checks.
                effect.Root.SetActive(false);
                Require(IsOwnedGraph(effect) && !effect.Root.activeInHierarchy);

                var root = effect.Root.transform;
                root.position = new Vector3(audio.Position.X, audio.Position.Y, audio.Position.Z);
                var normal = presentation.Normal;
                // Points the root's forward axis along the impact normal.
                root.rotation = Quaternion.LookRotation(new Vector3(normal.X, normal.Y, normal.Z));
                root.localScale = prefab.RootScale;
                Require(owner.IsCurrentImpactPresentation(audio, frame) && prefab.IsCurrent() &&
                    IsOwnedGraph(effect) && !effect.Root.activeInHierarchy && Live(root));
                effect.CloneAttempted = true;
                // With worldPositionStays false, the clone keeps the source's local transform
                // relative to the new root.
                effect.Clone = UnityEngine.Object.Instantiate(prefab.Source, root, false);
                Require(Live(effect.Clone));
                effect.CloneId = effect.Clone.GetInstanceID();
                Require(IsOwnedGraph(effect) && !effect.Clone.activeInHierarchy &&
                    prefab.IsCurrent() && owner.IsCurrentImpactPresentation(audio, frame));
                // Activating the root starts the clone. created is set only if the graph is still
                // owned, active and current; otherwise the finally block destroys it.
                effect.Root.SetActive(true);
                created = IsOwnedGraph(effect) && effect.Root.activeInHierarchy &&
                    owner.IsCurrentImpactPresentation(audio, frame);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (effect != null && !created) DestroyOwned(effect);
                _busy = false;
            }
        }

        internal static void Tick()
        {
            // Runs only on the claimed thread, and not while TryPresent or another Tick is
            // running.
            if (Environment.CurrentManagedThreadId != Volatile.Read(ref _thread) || _busy) return;
            _busy = true;
            try
            {
                var now = Environment.TickCount64;
                for (var index = 0; index < Effects.Length; index++)
                {
                    var effect = Effects[index];
                    if (effect == null) continue;
                    try
                    {
                        // A slot is freed when no root was ever attempted, or when Unity reports
                        // the root destroyed.
                        if (!effect.RootAttempted || Gone(effect.Root))
                        {
                            Effects[index] = null;
                            continue;
                        }

                        // Destruction is requested again on each tick until the root is gone,
                        // because Object.Destroy completes later in the frame. The slot is freed
                        // on the tick that sees it gone.
                        if (now < 0 || now >= effect.ExpiresAt || effect.DestroyRequested ||
                            !effect.Owner.IsCurrentImpactParticleOwner(effect.Audio))
                        {
                            DestroyOwned(effect);
                        }

                        if (Gone(effect.Root)) Effects[index] = null;
                    }
                    catch (Exception)
                    {
                        // Leave failed state isolated; the game object, if any, is intentionally retained.
                    }
                }
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Destroys the root only while it keeps the exact shape this class built, so an object
        /// that no longer matches is left alone. DestroyRequested then keeps Tick retrying.
        /// </summary>
        private static void DestroyOwned(Effect effect)
        {
            try
            {
                if (!IsOwnedGraph(effect)) return;
                effect.DestroyRequested = true;
                UnityEngine.Object.Destroy(effect.Root);
            }
            catch (Exception)
            {
                // Keep the owned reference until the game actually reports the graph gone.
            }
        }

        /// <summary>
        /// The root must keep its recorded instance id, carry only a Transform, have no parent and
        /// have at most one child.
        /// </summary>
        private static bool IsOwnedGraph(Effect effect)
        {
            var root = effect.Root;
            if (!Live(root) || root.GetInstanceID() != effect.RootId) return false;
            var components = root.GetComponents<Component>();
            if (components == null || components.Length != 1 || !Live(components[0]) ||
                components[0].GetIl2CppType().FullName != "UnityEngine.Transform")
            {
                return false;
            }

            var transform = root.transform;
            if (!Live(transform) || transform.parent != null || transform.childCount > 1) return false;
            // With no child, the graph counts as owned only if no clone was recorded or the
            // recorded clone is destroyed.
            if (transform.childCount == 0) return effect.Clone is null || Gone(effect.Clone);
            var childObject = transform.GetChild(0).gameObject;
            if (!effect.CloneAttempted || !Live(childObject) ||
                !effect.Prefab.IsSafeClone(childObject)) return false;
            // If Instantiate produced a child but its reference was never stored, that child is
            // adopted once it passes the clone check.
            if (effect.Clone is null)
            {
                effect.Clone = childObject;
                effect.CloneId = childObject.GetInstanceID();
            }

            return Live(effect.Clone) &&
                childObject.Pointer == effect.Clone.Pointer &&
                childObject.GetInstanceID() == effect.CloneId;
        }

        private static bool Live(UnityEngine.Object value)
        {
            return value is not null && !value.WasCollected &&
                value.Pointer != IntPtr.Zero && value;
        }

        /// <summary>
        /// True only for a wrapper whose native pointer is still set but which Unity reports as
        /// destroyed. A null or collected wrapper is neither live nor gone.
        /// </summary>
        private static bool Gone(UnityEngine.Object value)
        {
            return value is not null && !value.WasCollected &&
                value.Pointer != IntPtr.Zero && !value;
        }

        /// <summary>
        /// Throws to abort TryPresent; its catch swallows the exception, and its finally block
        /// destroys whatever was built.
        /// </summary>
        private static void Require(bool condition)
        {
            if (!condition) throw new InvalidOperationException(
                "Impact presentation context changed.");
        }

        /// <summary>
        /// Per-slot state. The attempt flags record that creation was tried, and the stored
        /// instance ids let IsOwnedGraph tell a replaced object from the one created here.
        /// </summary>
        private sealed class Effect
        {
            internal readonly StrictCombatClient Owner;
            internal readonly StrictCombatImpactAudio Audio;
            internal readonly StrictCombatImpactParticlePrefab Prefab;
            internal readonly long ExpiresAt;
            internal GameObject Root;
            internal GameObject Clone;
            internal int RootId;
            internal int CloneId;
            internal bool RootAttempted;
            internal bool CloneAttempted;
            internal bool DestroyRequested;

            internal Effect(
                StrictCombatClient owner,
                StrictCombatImpactAudio audio,
                StrictCombatImpactParticlePrefab prefab,
                long expiresAt)
            {
                Owner = owner;
                Audio = audio;
                Prefab = prefab;
                ExpiresAt = expiresAt;
            }
        }
    }
}
