/*
 * Hooks the game's player setup lifecycle through Harmony to track two guarded operations: a
 * creation, where the server recreates a remote player's network entity, and a retirement, where
 * the local player's own entity is detached. During a creation, BeforeAttached captures the new
 * PlayerNetwork entity as a Carrier in a dictionary keyed by the native setup pointer.
 * BeforeLocalAttached then swaps that setup's local bootstrap for a single RemoteAttached call,
 * and BeforeUpdate keeps registered carriers from updating. During a retirement, the Detached
 * postfixes check that the setup and every tracked animation replicator detach exactly once.
 * Install must succeed first, and every hook does nothing except on the thread that called
 * Install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    // Bolt emits Attached before the final owner is known.  Carry the
    // creation-scoped evidence from the recreated player until the
    // redirected RemoteAttached has completed.
    internal static class PlayerRoles
    {
        /// <summary>
        /// Managed thread id recorded by Install; IsAvailable compares against it, so hooks that
        /// fire on any other thread do nothing.
        /// </summary>
        private static int _thread;
        /// <summary>
        /// Set to 1 by the first Install call, so installation is attempted only once, even when
        /// that attempt fails or is skipped.
        /// </summary>
        private static int _attempted;
        private static bool _installed;
        /// <summary>
        /// Thread-static slots for the single open creation and retirement; TryBegin* refuses while
        /// a slot is set, and Dispose clears it.
        /// </summary>
        [ThreadStatic] private static Creation _creation;
        [ThreadStatic] private static Retirement _retirement;

        internal static bool IsAvailable => _installed && Environment.CurrentManagedThreadId == _thread;
        /// <summary>
        /// Finds the carrier whose entity has the same native pointer; it is true only after the
        /// redirected RemoteAttached set Initialized and the carrier still passes IsCurrent.
        /// </summary>
        internal static bool IsCurrentCarrier(BoltEntity entity)
        {
            if (!IsAvailable || entity == null)
                return false;

            foreach (var candidate in Carriers.Values)
                if (candidate.Entity.Pointer == entity.Pointer)
                    return candidate.Initialized && candidate.IsCurrent();

            return false;
        }
        /// <summary>
        /// Like IsCurrentCarrier, but the carrier must also come from the given old network id and
        /// belong to the peer whose connection pointer equals source's.
        /// </summary>
        internal static bool IsCurrentCarrierFor(
            BoltEntity entity,
            ulong oldNetworkId,
            BoltConnection source)
        {
            if (!IsAvailable || entity == null ||
                source == null || source.WasCollected)
                return false;

            foreach (var candidate in Carriers.Values)
            {
                if (candidate.Entity.Pointer != entity.Pointer)
                    continue;
                return candidate.OldNetworkId == oldNetworkId &&
                       candidate.Peer.ConnectionPointer == source.Pointer &&
                       candidate.Initialized && candidate.IsCurrent();
            }

            return false;
        }

        internal static void Install(
            HarmonySupportSnapshot support,
            Action<string> warning)
        {
            // Interlocked.Exchange lets only the first caller continue.
            if (Interlocked.Exchange(ref _attempted, 1) != 0)
                return;
            // When patching is not reported safe or the build lacks server core support,
            // _installed stays false; because _attempted is already 1, later calls do not retry.
            if (support?.SafeForHarmonyPatches != true ||
                !GameBuild.SupportsServerCore)
                return;

            Harmony harmony = null;
            try
            {
                // Recorded before patching, so the installing thread becomes the only one on which
                // hooks act.
                _thread = Environment.CurrentManagedThreadId;
                harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-player-roles");

                // Attached, the local bootstrap, Update and UpdateState
                // are intercepted while a recreated player is pending.
                Patch(
                    "Attached",
                    "BeforeAttached",
                    null);
                Patch(
                    "LocalAttached",
                    "BeforeLocalAttached",
                    null);
                Patch(
                    "Update",
                    "BeforeUpdate",
                    null);
                Patch(
                    "UpdateState",
                    "BeforeUpdate",
                    null);
                Patch(
                    "Detached",
                    null,
                    "AfterDetached");

                // Each animation replicator's Detached is observed so a
                // retirement can account for every animation it owns.
                var detached = AccessTools.DeclaredMethod(
                    typeof(CoopMecanimReplicator),
                    nameof(CoopMecanimReplicator.Detached),
                    Type.EmptyTypes);
                // Requires a parameterless void instance method; the throw reaches the catch,
                // which unpatches whatever was already applied so no partial set of hooks stays
                // active.
                if (detached == null || detached.IsStatic ||
                    detached.ReturnType != typeof(void))
                    throw new MissingMethodException(
                        typeof(CoopMecanimReplicator).FullName,
                        nameof(CoopMecanimReplicator.Detached));
                harmony.Patch(
                    detached,
                    postfix: new HarmonyMethod(
                        typeof(PlayerRoles),
                        nameof(AfterAnimationDetached)));

                // Reached only after every patch succeeded; until then IsAvailable is false and
                // all hooks are inert.
                _installed = true;
            }
            catch (Exception exception)
            {
                _installed = false;
                // UnpatchSelf removes every patch under this Harmony id; its own failure is
                // swallowed so the warning is still reported.
                try { harmony?.UnpatchSelf(); }
                catch (Exception) { }

                warning?.Invoke(
                    "Player role migration hooks unavailable (" +
                    exception.GetType().Name + ").");
            }

            // Patches one parameterless void instance method declared on BoltPlayerSetup; prefixes
            // get Priority.First so they run ahead of other prefixes, while postfixes keep the
            // default priority.
            void Patch(
                string method,
                string prefix,
                string postfix)
            {
                var original = AccessTools.DeclaredMethod(
                    typeof(BoltPlayerSetup),
                    method,
                    Type.EmptyTypes);
                if (original == null || original.IsStatic ||
                    original.ReturnType != typeof(void))
                    throw new MissingMethodException(
                        typeof(BoltPlayerSetup).FullName,
                        method);

                harmony.Patch(
                    original,
                    prefix == null
                        ? null
                        : new HarmonyMethod(
                            typeof(PlayerRoles),
                            prefix) { priority = Priority.First },
                    postfix == null
                        ? null
                        : new HarmonyMethod(
                            typeof(PlayerRoles),
                            postfix));
            }
        }

        /// <summary>
        /// Opens a creation only if hooks are available, none is already open, the peer and its
        /// server session are current, this process is the Bolt server and the snapshot is for the
        /// PlayerNetwork prefab. The caller disposes the result to free the slot.
        /// </summary>
        internal static bool TryBeginRecreation(
            ControlPeer peer,
            BoltMigrationSnapshot snapshot,
            out Creation creation)
        {
            creation = null;
            if (!IsAvailable || _creation != null ||
                peer?.ServerSession == null ||
                !peer.IsCurrent ||
                !peer.ServerSession.IsCurrent ||
                !BoltNetwork.isServer ||
                snapshot == null ||
                snapshot.Plan.PrefabId != BoltPrefabs.PlayerNetwork.Value)
                return false;

            creation = _creation = new Creation(
                peer,
                snapshot.Plan.OldNetworkId);
            return true;
        }

        /// <summary>
        /// Prefix with no bool result, so Attached always runs; it records the first PlayerNetwork
        /// entity that attaches while a creation is open.
        /// </summary>
        private static void BeforeAttached(
            BoltPlayerSetup __instance,
            bool __runOriginal)
        {
            var creation = _creation;
            if (!__runOriginal || creation == null || !IsAvailable)
                return;

            try
            {
                var source = __instance is null
                    ? null
                    : __instance.entity;
                // Entities of other prefabs are ignored without failing the creation, so unrelated
                // attaches during the window are harmless.
                if (source == null ||
                    source.WasCollected ||
                    source.prefabId != BoltPrefabs.PlayerNetwork)
                    return;
                // Fails the creation for a second player entity (Carrier already set), a stale
                // peer, not being server, an entity not locally owned or with a remote source, one
                // not yet attached, a reused old network id, or the local player's own object.
                if (creation.Carrier != null ||
                    !creation.Peer.IsCurrent ||
                    !BoltNetwork.isServer ||
                    !source.isOwner || source.source != null ||
                    !source.isAttached ||
                    source.networkId.PackedValue == creation.OldNetworkId ||
                    source.gameObject?.Pointer ==
                        LocalPlayer.GameObject?.Pointer)
                {
                    creation.Failed = true;
                    return;
                }

                // The internal entity and state are captured now so Carrier.IsCurrent can later
                // confirm they are still the same objects.
                var attachment = source._entity;
                var state = source.GetState<IPlayerState>();
                if (attachment == null || attachment.WasCollected ||
                    state == null || state.WasCollected)
                {
                    creation.Failed = true;
                    return;
                }

                var carrier = new Carrier(
                    __instance,
                    source,
                    attachment,
                    state,
                    creation.Peer,
                    creation.OldNetworkId);
                creation.Carrier = carrier;
                // Add throws if this setup pointer is already registered, and the catch turns that
                // into a failed creation.
                Carriers.Add(__instance.Pointer, carrier);
            }
            catch (Exception)
            {
                creation.Failed = true;
            }
        }

        /// <summary>
        /// Returning false skips the original LocalAttached.
        /// </summary>
        private static bool BeforeLocalAttached(
            BoltPlayerSetup __instance,
            bool __runOriginal)
        {
            // An earlier prefix already skipped the original; keep it skipped.
            if (!__runOriginal)
                return false;

            var creation = _creation;
            if (!IsAvailable || __instance == null)
                return true;
            // Branch for setups that are not registered carriers.
            if (!Carriers.TryGetValue(__instance.Pointer, out var carrier))
            {
                // Bolt's own local bootstrap is allowed for the local
                // player and for unrelated prefabs; any other player
                // construction during a creation fails it.
                if (creation == null)
                    return true;
                try
                {
                    var source = __instance.entity;
                    // Returns true for a null entity, other prefabs and the local player; an
                    // exception while reading the entity falls through to failure.
                    if (source == null ||
                        source.prefabId != BoltPrefabs.PlayerNetwork ||
                        source.gameObject?.Pointer ==
                            LocalPlayer.GameObject?.Pointer)
                        return true;
                }
                catch (Exception) { }
                // Any other PlayerNetwork setup bootstrapping during a creation is blocked and
                // fails the creation.
                creation.Failed = true;
                return false;
            }
            // A carrier whose creation has ended, has failed, belongs to another creation or was
            // already redirected gets neither LocalAttached nor RemoteAttached.
            if (creation == null || creation.Failed ||
                !ReferenceEquals(creation.Carrier, carrier) ||
                carrier.RedirectAttempted)
                return false;
            // Set before the call, so a later LocalAttached cannot run RemoteAttached a second
            // time, even if this one throws.
            carrier.RedirectAttempted = true;

            try
            {
                if (!carrier.IsCurrent() || !creation.Peer.IsCurrent)
                {
                    creation.Failed = true;
                    return false;
                }
                // Runs the remote-player initialization in place of the skipped local bootstrap.
                __instance.RemoteAttached();
                // Initialized only if the carrier still validates afterwards; it gates
                // IsCurrentCarrier and Creation.Matches, and a false value fails the creation.
                carrier.Initialized = carrier.IsCurrent() &&
                                      creation.Peer.IsCurrent;
                creation.Failed |= !carrier.Initialized;
            }
            catch (Exception)
            {
                creation.Failed = true;
            }

            return false;
        }

        /// <summary>
        /// Shared prefix for Update and UpdateState; the Count check avoids a lookup when no
        /// carriers exist.
        /// </summary>
        private static bool BeforeUpdate(
            BoltPlayerSetup __instance,
            bool __runOriginal)
        {
            if (!__runOriginal)
                return false;

            // A setup that is still a pending carrier skips its update.
            return !IsAvailable || Carriers.Count == 0 ||
                   __instance == null ||
                   !Carriers.ContainsKey(__instance.Pointer);
        }

        /// <summary>
        /// __runOriginal false means an earlier prefix skipped Detached; the carrier then stays
        /// registered, and the retirement records the skip as a failure.
        /// </summary>
        private static void AfterDetached(
            BoltPlayerSetup __instance,
            bool __runOriginal)
        {
            if (!IsAvailable || __instance == null)
                return;

            if (__runOriginal)
                Carriers.Remove(__instance.Pointer);
            _retirement?.ObserveSetup(__instance, __runOriginal);
        }

        /// <summary>
        /// Forwards replicator detaches to the open retirement, which ignores any replicator it
        /// does not track.
        /// </summary>
        private static void AfterAnimationDetached(
            CoopMecanimReplicator __instance,
            bool __runOriginal)
        {
            if (IsAvailable && __instance != null)
                _retirement?.ObserveAnimation(
                    __instance,
                    __runOriginal);
        }

        /// <summary>
        /// Accepts only the local player's own attached, owned PlayerNetwork entity, and only while
        /// no retirement is open.
        /// </summary>
        internal static bool TryBeginRetirement(
            BoltEntity entity,
            out Retirement retirement)
        {
            retirement = null;
            if (!IsAvailable || _retirement != null ||
                entity == null || entity.WasCollected ||
                !entity || !entity.isAttached || !entity.isOwner ||
                entity.prefabId != BoltPrefabs.PlayerNetwork ||
                entity.Pointer != LocalPlayer.Entity?.Pointer ||
                entity.gameObject?.Pointer !=
                    LocalPlayer.GameObject?.Pointer)
                return false;

            // Every animation below this exact setup must be explicitly
            // accounted for.
            var setup = entity.GetComponent<BoltPlayerSetup>();
            // The setup must exist and point back at this same entity.
            if (setup == null || setup.WasCollected || !setup ||
                setup.entity?.Pointer != entity.Pointer)
                return false;
            var value = new Retirement(entity, setup);
            // Inactive children are included; a null or collected replicator aborts the whole
            // retirement.
            foreach (var animation in entity
                .GetComponentsInChildren<CoopMecanimReplicator>(true))
            {
                if (animation == null || animation.WasCollected ||
                    !animation)
                    return false;

                // A replicator whose nearest BoltEntity ancestor is a different entity is skipped
                // rather than tracked.
                var owner = animation
                    .GetComponentInParent<BoltEntity>(true);
                if (owner == null ||
                    owner.Pointer != entity.Pointer)
                    continue;
                // A replicator already bound to another entity aborts, because its detach could
                // not be accounted to this one.
                if (animation._entity != null &&
                    animation._entity.Pointer != entity.Pointer)
                    return false;
                // False means its Detached has not been observed yet.
                value.Animations.Add(animation.Pointer, false);
            }
            // Stored only after every check passes, so a false return leaves the slot empty.
            retirement = _retirement = value;
            return true;
        }
        /// <summary>
        /// Marks any open creation or retirement as failed instead of clearing it, so its owner
        /// still disposes it, and prunes carriers whose entity is gone or detached.
        /// </summary>
        internal static void ResetForStart()
        {
            if (!IsAvailable)
                return;
            if (_creation != null)
                _creation.Failed = true;
            if (_retirement != null)
                _retirement.Failed = true;

            // A carrier holds a native BoltPlayerSetup pointer.  Do not
            // retain a carrier whose entity is gone or no longer attached.
            foreach (var pair in new List<KeyValuePair<nint, Carrier>>(
                         Carriers))
            {
                // Iterates a copy so entries can be removed; a carrier whose entity throws on
                // access is kept.
                try
                {
                    var source = pair.Value.Entity;
                    if (source.WasCollected || !source ||
                        !source.isAttached)
                        Carriers.Remove(pair.Key);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Keyed by native setup pointer; filled by BeforeAttached and emptied only by a Detached
        /// that ran or by ResetForStart, not when a creation is disposed.
        /// </summary>
        private static readonly Dictionary<nint, Carrier> Carriers =
            new Dictionary<nint, Carrier>();

        /// <summary>
        /// State for one player recreation, from TryBeginRecreation until Dispose.
        /// </summary>
        internal sealed class Creation : IDisposable
        {
            internal readonly ControlPeer Peer;
            internal readonly ulong OldNetworkId;
            /// <summary>
            /// Set once by BeforeAttached; while it is non-null, any further player attach fails
            /// the creation.
            /// </summary>
            internal Carrier Carrier;
            /// <summary>
            /// Only ever set to true; nothing resets it.
            /// </summary>
            internal bool Failed;

            internal Creation(ControlPeer peer, ulong oldNetworkId)
            {
                Peer = peer;
                OldNetworkId = oldNetworkId;
            }

            /// <summary>
            /// True only while this is still the open creation, it has not failed, its peer is
            /// current, its carrier is initialized and current, and entity is the carrier's entity.
            /// </summary>
            internal bool Matches(BoltEntity entity)
            {
                return !Failed && PlayerRoles._creation == this &&
                       Peer.IsCurrent && Carrier?.Initialized == true &&
                       Carrier.IsCurrent() && entity != null &&
                       entity.Pointer == Carrier.Entity.Pointer;
            }

            /// <summary>
            /// Clears the slot only on the hook thread and only if this is still the open creation,
            /// so a repeated or foreign Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Environment.CurrentManagedThreadId == _thread &&
                    ReferenceEquals(PlayerRoles._creation, this))
                    PlayerRoles._creation = null;
            }
        }

        /// <summary>
        /// Checks that the local player's setup and tracked animation replicators each detach
        /// exactly once.
        /// </summary>
        internal sealed class Retirement : IDisposable
        {
            private readonly BoltEntity _entity;
            private readonly BoltPlayerSetup _setup;
            private bool _setupDetached;
            internal readonly Dictionary<nint, bool> Animations =
                new Dictionary<nint, bool>();
            internal bool Failed;

            internal Retirement(BoltEntity entity, BoltPlayerSetup setup)
            {
                _entity = entity;
                _setup = setup;
            }
            /// <summary>
            /// Ignores other setups. The first run sets _setupDetached; a second run, or a skipped
            /// Detached, sets Failed, which never clears.
            /// </summary>
            internal void ObserveSetup(
                BoltPlayerSetup setup,
                bool ran)
            {
                if (setup.Pointer != _setup.Pointer)
                    return;
                Failed |= !ran || _setupDetached;
                _setupDetached = ran;
            }
            /// <summary>
            /// Tracked entries start false. A run Detached sets one to true, and a second run then
            /// finds seen true and fails. A skipped Detached fails and sets the entry to false.
            /// </summary>
            internal void ObserveAnimation(
                CoopMecanimReplicator animation,
                bool ran)
            {
                if (!Animations.TryGetValue(animation.Pointer, out var seen))
                    return;
                Failed |= !ran || seen;
                Animations[animation.Pointer] = ran;
            }
            /// <summary>
            /// Complete when the setup and every tracked replicator have detached without failure,
            /// and the entity is alive, no longer attached and still the local player's object;
            /// with no tracked replicators, All returns true.
            /// </summary>
            internal bool IsComplete =>
                PlayerRoles.IsAvailable &&
                PlayerRoles._retirement == this && !Failed &&
                _setupDetached && !_entity.WasCollected && _entity &&
                !_entity.isAttached &&
                _entity.gameObject?.Pointer ==
                    LocalPlayer.GameObject?.Pointer &&
                Animations.Values.All(value => value);

            /// <summary>
            /// Same guard as Creation.Dispose: only the hook thread clears the slot, and only while
            /// this is the open retirement.
            /// </summary>
            public void Dispose()
            {
                if (Environment.CurrentManagedThreadId == _thread &&
                    ReferenceEquals(PlayerRoles._retirement, this))
                    PlayerRoles._retirement = null;
            }
        }

        /// <summary>
        /// Snapshot of a recreated player's setup, entity, internal entity and state, with the
        /// network id taken at capture so later checks can spot any change.
        /// </summary>
        internal sealed class Carrier
        {
            internal readonly BoltPlayerSetup Setup;
            internal readonly BoltEntity Entity;
            internal readonly Bolt.Entity Attachment;
            internal readonly IPlayerState State;
            internal readonly ControlPeer Peer;
            internal readonly ulong OldNetworkId;
            private readonly Bolt.NetworkState _networkState;
            private readonly ulong _networkId;
            /// <summary>
            /// RedirectAttempted makes the RemoteAttached swap one-shot; Initialized records that
            /// it succeeded.
            /// </summary>
            internal bool RedirectAttempted;
            internal bool Initialized;
            internal Carrier(
                BoltPlayerSetup setup,
                BoltEntity entity,
                Bolt.Entity attachment,
                IPlayerState state,
                ControlPeer peer,
                ulong oldNetworkId)
            {
                Setup = setup;
                Entity = entity;
                Attachment = attachment;
                State = state;
                Peer = peer;
                OldNetworkId = oldNetworkId;
                // TryCast yields null when the state is not a NetworkState, and IsCurrent then
                // always fails.
                _networkState = state.TryCast<Bolt.NetworkState>();
                _networkId = entity.networkId.PackedValue;
            }

            /// <summary>
            /// Re-verifies the whole capture. The server must still be running with a current peer,
            /// and every object must be alive, attached, locally owned, and without a remote
            /// source. Both entity views must point at each other and share the captured network id
            /// and PlayerNetwork prefab. The serializer and network state must still be the
            /// captured state. The controller must be unset or be the peer's connection.
            /// </summary>
            internal bool IsCurrent()
            {
                return Peer.IsCurrent && Peer.ServerSession?.IsCurrent == true &&
                       BoltNetwork.isServer &&
                       !Setup.WasCollected && Setup &&
                       !Entity.WasCollected && Entity &&
                       !Attachment.WasCollected &&
                       !State.WasCollected &&
                       Entity.isAttached && Entity.isOwner &&
                       Attachment.IsAttached && Attachment.IsOwner &&
                       Entity.source == null &&
                       Attachment.Source == null &&
                       Entity._entity?.Pointer ==
                           Attachment.Pointer &&
                       Attachment.UnityObject?.Pointer ==
                           Entity.Pointer &&
                       Entity.gameObject?.Pointer !=
                           LocalPlayer.GameObject?.Pointer &&
                       Entity.networkId.PackedValue == _networkId &&
                       Attachment.NetworkId.PackedValue == _networkId &&
                       Entity.prefabId == BoltPrefabs.PlayerNetwork &&
                       Attachment.PrefabId == BoltPrefabs.PlayerNetwork &&
                       Attachment.Serializer?.Pointer ==
                           State.Pointer &&
                       _networkState != null &&
                       !_networkState.WasCollected &&
                       _networkState.Entity?.Pointer ==
                           Attachment.Pointer &&
                       (Attachment.Controller == null ||
                        Attachment.Controller.Pointer ==
                            Peer.ConnectionPointer) &&
                       Entity.controller?.Pointer ==
                           Attachment.Controller?.Pointer &&
                       Setup.entity?.Pointer == Entity.Pointer &&
                       Entity.GetState<IPlayerState>()?.Pointer ==
                           State.Pointer;
            }
        }
    }
}
