/*
 * Takes read-only snapshots of server-side multiplayer and NPC state from the game's native
 * objects: the session population, combat settings, one networked NPC's AI state, its health, and
 * one of its damage nodes. Each public Try method checks the calling context first, reads its
 * values once, then reads the same objects again and compares native pointers and values,
 * returning BindingChanged if anything moved in between. It checks the context once more before it
 * builds its snapshot. Failures come back as false with a status, and exceptions are caught,
 * passed to ReportFailure and turned into Failed. The NPC readers share the private
 * Native/Live/Same helpers, a bounded hierarchy search and a bounded damage-node scan, both capped
 * by MaximumNpcStateLookupEntries.
 */
using Bolt;
using Entity = Bolt.Entity;
using GameSetup = Sons.Gameplay.GameSetup;
using State = Sons.Ai.Vail.State;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using Sons.Multiplayer;
using Sons.Weapon;
using System;
using System.Reflection;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class ServerWorld
    {
        /// <summary>
        /// Reads the session's player limits and the sizes of the four per-client networked arrays
        /// from the singleton server-info object and its replicated state. It succeeds only when
        /// this process owns an attached server entity. Everything read in the first pass is read
        /// again and must match by native pointer and value, so a server object replaced, or a
        /// count changed during the read, yields BindingChanged instead of a snapshot.
        /// </summary>
        public static bool TryReadPopulation(
            out PopulationSnapshot snapshot,
            out WorldReadStatus status)
        {
            // The snapshot stays null on every early return, including the catch path.
            snapshot = null;
            try
            {
                // The context check's own failure status is returned unchanged, before any native
                // object is touched.
                status = CheckContext();
                if (status != WorldReadStatus.Success)
                {
                    return false;
                }

                CoopServerInfo first = CoopServerInfo._instance;
                // Three checks in one line: the managed wrapper exists, its native object has not
                // been marked collected, and the object's implicit boolean conversion still
                // reports it as alive.
                if (first is null || first.WasCollected || !first)
                {
                    status = WorldReadStatus.EntityUnavailable;
                    return false;
                }
                BoltEntity firstEntity = first.entity;
                // Only the owning side of an attached entity qualifies, so a process that merely
                // receives the replicated server info gets EntityUnavailable.
                if (firstEntity is null || firstEntity.WasCollected ||
                    !firstEntity || !firstEntity.isAttached ||
                    !firstEntity.isOwner)
                {
                    status = WorldReadStatus.EntityUnavailable;
                    return false;
                }
                Entity firstCore = firstEntity._entity;
                if (firstCore is null || firstCore.WasCollected)
                {
                    status = WorldReadStatus.EntityUnavailable;
                    return false;
                }
                // The packed id is kept for the second pass, which requires the same id as well as
                // the same entity pointer.
                ulong firstNetworkId = firstEntity.networkId.PackedValue;

                ICoopServerInfo firstState = first.state;
                // From here a missing piece is reported as Unavailable rather than
                // EntityUnavailable: the entity is present but its replicated state is not
                // readable.
                if (firstState is null || firstState.WasCollected)
                {
                    status = WorldReadStatus.Unavailable;
                    return false;
                }
                NetworkArray_Integer clients = firstState.Clients;
                NetworkArray_Integer clientColors = firstState.ClientsColor;
                NetworkArray_ProtocolToken steamIds = firstState.SteamIds;
                NetworkArray_Integer roles = firstState.PlayerRoles;
                if (clients is null || clients.WasCollected ||
                    clientColors is null || clientColors.WasCollected ||
                    steamIds is null || steamIds.WasCollected ||
                    roles is null || roles.WasCollected)
                {
                    status = WorldReadStatus.Unavailable;
                    return false;
                }
                // The manager-side limit and dedicated flag come from static properties, separate
                // from the published state, and both sources are recorded.
                bool dedicated = GameServerManager.IsDedicatedServer;
                int manager = GameServerManager.MaxPlayers;
                int published = firstState.MaxPlayers;
                int count = firstState.PlayerCount;
                int clientCount = clients.Length;
                int colorCount = clientColors.Length;
                int steamCount = steamIds.Length;
                int roleCount = roles.Length;
                // Maximums must be positive, while counts and lengths may be zero. For example, a
                // published limit of 0 fails here, but an empty session with PlayerCount 0 passes.
                if (manager <= 0 || published <= 0 || count < 0 ||
                    clientCount < 0 || colorCount < 0 || steamCount < 0 ||
                    roleCount < 0)
                {
                    status = WorldReadStatus.Unavailable;
                    return false;
                }

                // Second pass: the singleton is fetched again and each object in the chain must be
                // the same native object as before. Any difference is BindingChanged, not
                // Unavailable.
                CoopServerInfo second = CoopServerInfo._instance;
                if (second is null || second.WasCollected || !second ||
                    second.Pointer != first.Pointer)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }
                BoltEntity secondEntity = second.entity;
                if (secondEntity is null || secondEntity.WasCollected ||
                    !secondEntity || !secondEntity.isAttached ||
                    !secondEntity.isOwner ||
                    secondEntity.Pointer != firstEntity.Pointer ||
                    secondEntity.networkId.PackedValue != firstNetworkId)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }
                Entity secondCore = secondEntity._entity;
                ICoopServerInfo secondState = second.state;
                if (secondCore is null || secondCore.WasCollected ||
                    secondCore.Pointer != firstCore.Pointer ||
                    secondState is null || secondState.WasCollected ||
                    secondState.Pointer != firstState.Pointer)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }
                NetworkArray_Integer secondClients = secondState.Clients;
                NetworkArray_Integer secondColors = secondState.ClientsColor;
                NetworkArray_ProtocolToken secondSteamIds =
                    secondState.SteamIds;
                NetworkArray_Integer secondRoles = secondState.PlayerRoles;
                // Besides pointer identity, every length and count captured above must be
                // unchanged. For example, PlayerCount going from 2 to 3 between the passes rejects
                // the read.
                if (secondClients is null || secondClients.WasCollected ||
                    secondClients.Pointer != clients.Pointer ||
                    secondColors is null || secondColors.WasCollected ||
                    secondColors.Pointer != clientColors.Pointer ||
                    secondSteamIds is null || secondSteamIds.WasCollected ||
                    secondSteamIds.Pointer != steamIds.Pointer ||
                    secondRoles is null || secondRoles.WasCollected ||
                    secondRoles.Pointer != roles.Pointer ||
                    secondClients.Length != clientCount ||
                    secondColors.Length != colorCount ||
                    secondSteamIds.Length != steamCount ||
                    secondRoles.Length != roleCount ||
                    secondState.MaxPlayers != published ||
                    secondState.PlayerCount != count)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }
                // The static manager values must also be unchanged, so both sources in the
                // snapshot come from the same span.
                if (GameServerManager.MaxPlayers != manager ||
                    GameServerManager.IsDedicatedServer != dedicated)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }

                // Context is checked again after all reads, so a context lost partway through
                // produces no snapshot.
                status = CheckContext();
                if (status != WorldReadStatus.Success)
                {
                    return false;
                }
                snapshot = new PopulationSnapshot(
                    dedicated,
                    firstNetworkId,
                    manager,
                    published,
                    count,
                    clientCount,
                    colorCount,
                    steamCount,
                    roleCount);
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from the native calls ends here; the snapshot stays null and the
                // exception is reported.
                status = WorldReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
        }

        /// <summary>
        /// Reads combat rules from two sources: the game-setup manager's settings and, when this
        /// process owns an attached server entity, the values published in its replicated state.
        /// The published part is optional: without an owned entity the read still succeeds, with
        /// null published values and a publication id of 0. Values that are read twice must match,
        /// or the call returns BindingChanged.
        /// </summary>
        public static bool TryReadCombatSettings(
            out CombatSettingsSnapshot snapshot,
            out WorldReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckContext();
                if (status != WorldReadStatus.Success)
                {
                    return false;
                }

                GameSetup.PvpDamageSetting firstRaw =
                    GameSetup.GameSetupManager.GetPvpDamageSetting();
                // The PvP setting object is required. The enemy damage and health setting objects
                // below are optional and become null when missing.
                if (firstRaw is null || firstRaw.WasCollected)
                {
                    status = WorldReadStatus.Unavailable;
                    return false;
                }
                int raw = firstRaw._intValue;
                bool godMode =
                    GameSetup.GameSetupManager.GetPlayersGodModeSetting();
                GameSetup.LowNormalHighSetting firstVailDamage =
                    GameSetup.GameSetupManager.GetVailEnemyDamageSetting();
                GameSetup.LowNormalHighSetting firstVailHealth =
                    GameSetup.GameSetupManager.GetVailEnemyHealthSetting();
                // Null here means the setting object was missing or collected, not that the
                // setting is zero.
                int? managerVailDamage = firstVailDamage is not null &&
                    !firstVailDamage.WasCollected
                    ? firstVailDamage._intValue
                    : (int?)null;
                int? managerVailHealth = firstVailHealth is not null &&
                    !firstVailHealth.WasCollected
                    ? firstVailHealth._intValue
                    : (int?)null;
                bool trigger =
                    GameSetup.GameSetupManager.GetPlayersTriggerTrapsSetting();
                // These defaults remain when no owned server entity is found, so a publication id
                // of 0 marks a snapshot that has no published values.
                ulong publicationId = 0;
                int? publicPolicy = null;
                bool? publicImmortal = null;
                bool? publicRealistic = null;
                CoopServerInfo firstServer = CoopServerInfo._instance;
                BoltEntity firstEntity = firstServer is not null &&
                    !firstServer.WasCollected && firstServer
                    ? firstServer.entity
                    : null;
                // An entity that is missing, detached or not owned skips the published block
                // silently instead of failing the read.
                if (firstEntity is not null && !firstEntity.WasCollected &&
                    firstEntity && firstEntity.isAttached &&
                    firstEntity.isOwner)
                {
                    ICoopServerInfo firstState = firstServer.state;
                    if (firstState is not null && !firstState.WasCollected)
                    {
                        // All three published values are set together, so within this block the
                        // .Value reads in the comparison below never meet a null.
                        publicationId = firstEntity.networkId.PackedValue;
                        publicPolicy = firstState.PvpDamageSetting;
                        publicImmortal = firstState.PlayersImmortalSetting;
                        publicRealistic = firstState.RealisticPlayerDamage;

                        CoopServerInfo secondServer =
                            CoopServerInfo._instance;
                        // The second singleton must be the same native object as the first before
                        // its entity is used; otherwise secondEntity stays null and the check
                        // below rejects the read.
                        BoltEntity secondEntity = secondServer is not null &&
                            !secondServer.WasCollected && secondServer &&
                            secondServer.Pointer == firstServer.Pointer
                            ? secondServer.entity
                            : null;
                        // State is fetched only when an entity was obtained, so a null entity also
                        // yields a null state.
                        ICoopServerInfo secondState = secondEntity is null
                            ? null
                            : secondServer.state;
                        // Any drift in entity identity, network id, state identity or one of the
                        // three published values rejects the whole read.
                        if (secondEntity is null || secondEntity.WasCollected ||
                            !secondEntity || !secondEntity.isAttached ||
                            !secondEntity.isOwner ||
                            secondEntity.Pointer != firstEntity.Pointer ||
                            secondEntity.networkId.PackedValue !=
                                publicationId ||
                            secondState is null || secondState.WasCollected ||
                            secondState.Pointer != firstState.Pointer ||
                            secondState.PvpDamageSetting !=
                                publicPolicy.Value ||
                            secondState.PlayersImmortalSetting !=
                                publicImmortal.Value ||
                            secondState.RealisticPlayerDamage !=
                                publicRealistic.Value)
                        {
                            status = WorldReadStatus.BindingChanged;
                            return false;
                        }
                    }
                }

                // Second read of the manager values: the PvP integer, god mode and trap triggering
                // must be unchanged. The enemy damage and health settings are read only once.
                GameSetup.PvpDamageSetting secondRaw =
                    GameSetup.GameSetupManager.GetPvpDamageSetting();
                if (secondRaw is null || secondRaw.WasCollected ||
                    secondRaw._intValue != raw ||
                    GameSetup.GameSetupManager.GetPlayersGodModeSetting() !=
                        godMode ||
                    GameSetup.GameSetupManager
                        .GetPlayersTriggerTrapsSetting() != trigger)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }
                // As in the population read, a context lost during the reads yields its status and
                // no snapshot.
                status = CheckContext();
                if (status != WorldReadStatus.Success)
                {
                    return false;
                }
                snapshot = new CombatSettingsSnapshot(
                    raw,
                    godMode,
                    managerVailDamage,
                    managerVailHealth,
                    trigger,
                    publicPolicy,
                    publicImmortal,
                    publicRealistic,
                    publicationId);
                return true;
            }
            catch (Exception exception)
            {
                status = WorldReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
        }

        /// <summary>
        /// Reads the AI state of one networked NPC, found by its packed network id: instance and
        /// logical ids, ownership, active and dead flags, current state, active action and current
        /// stimulus. The entity comes from the network lookup, its actor from a search of the
        /// entity's transform hierarchy, and every binding is rechecked after copying. It returns
        /// true with Unavailable or Truncated as well as Success, so callers must read the status
        /// even when a snapshot is returned.
        /// </summary>
        public static bool TryReadNpcState(
            ulong networkId,
            out NpcStateSnapshot snapshot,
            out NpcStateReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckNpcStateContext();
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                // An id of zero is rejected as a query before any lookup happens.
                if (networkId == 0)
                {
                    status = NpcStateReadStatus.InvalidQuery;
                    return false;
                }
                BoltEntity entity = BoltNetwork.FindEntity(
                    new NetworkId(networkId));
                // The found entity must be live and attached, and must report exactly the
                // requested id.
                if (!NpcStateLive(entity) || !entity.isAttached ||
                    entity.networkId.PackedValue != networkId)
                {
                    status = NpcStateReadStatus.EntityUnavailable;
                    return false;
                }

                Entity core = entity._entity;
                Transform root = entity.transform;
                // The core entity must point back to this Bolt entity, and the root transform must
                // be live, because the actor search starts from it.
                if (!NpcStateNative(core) ||
                    !NpcStateSame(core.UnityObject, entity) ||
                    !NpcStateLive(root))
                {
                    status = NpcStateReadStatus.EntityUnavailable;
                    return false;
                }

                VailActorNetworked network;
                VailActor actor;
                // Looks beneath root for exactly one networked actor component bound to this
                // entity; any failure status from the search is returned as is.
                status = FindNpcStateActor(
                    entity,
                    root,
                    out network,
                    out actor);
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }

                // The pair must link in both directions: the network component to the entity and
                // to the actor, and the actor back to the network component.
                if (!NpcStateLive(actor) || !NpcStateLive(network) ||
                    !NpcStateSame(network._entity, entity) ||
                    !NpcStateSame(network._vailActor, actor) ||
                    !NpcStateSame(actor._actorNetworked, network))
                {
                    status = NpcStateReadStatus.BindingChanged;
                    return false;
                }

                int actorId = actor.GetInstanceID();
                // These ids, the instance id and the owner flag are captured so the final recheck
                // can tell whether the actor was reused or replaced between reads.
                int logicalId = (int)actor._id;
                int worldSimId = actor._worldSimUniqueId;
                bool isOwner = entity.isOwner;
                bool active = actor.isActiveAndEnabled;
                bool dead = actor._isDead;
                State state = actor._currentState;
                // A missing or collected current state fails the whole read as Unavailable with no
                // snapshot, unlike action and target, which only mark their own observation.
                if (!NpcStateNative(state))
                {
                    status = NpcStateReadStatus.Unavailable;
                    return false;
                }
                int stateId = state._id;
                bool truncated = false;
                // truncated is set only when the state name exceeds the name limit; the action
                // observation keeps a separate flag of its own.
                string stateName = CopyNpcStateName(
                    state._name,
                    ref truncated);

                MaeSequence actionAsset = actor._activeActionAsset;
                MaeSequence actionSequence = actor._activeActionInstance;
                VailActor.ActiveStimuliInfo stimulus = actor._activeStimuli;
                // Action and target are copied into observations that report Absent, Unavailable
                // or Available, so a problem with either one does not abort the read.
                NpcObservationStatus actionStatus = CopyNpcStateAction(
                    actor,
                    actionAsset,
                    actionSequence,
                    out NpcActionObservation action);
                NpcObservationStatus targetStatus = CopyNpcStateTarget(
                    stimulus,
                    out NpcTargetObservation target);
                // Final recheck after all copying: the entity, its core, a fresh network lookup,
                // the root transform, the network component and the actor must be the same native
                // objects, with the same ids and ownership. Action and target references are
                // compared only for observations that were not Absent, and a changed asset,
                // sequence or stimulus pointer counts as BindingChanged.
                if (!NpcStateLive(entity) || !entity.isAttached ||
                    entity.networkId.PackedValue != networkId ||
                    entity.isOwner != isOwner ||
                    !NpcStateSame(entity._entity, core) ||
                    !NpcStateSame(core.UnityObject, entity) ||
                    !NpcStateSame(
                        BoltNetwork.FindEntity(new NetworkId(networkId)),
                        entity) ||
                    !NpcStateLive(root) ||
                    !NpcStateSame(entity.transform, root) ||
                    !NpcStateLive(network) ||
                    !NpcStateSame(network._entity, entity) ||
                    !NpcStateLive(actor) ||
                    !NpcStateSame(network._vailActor, actor) ||
                    !NpcStateSame(actor._actorNetworked, network) ||
                    actor.GetInstanceID() != actorId ||
                    (int)actor._id != logicalId ||
                    actor._worldSimUniqueId != worldSimId ||
                    (actionStatus != NpcObservationStatus.Absent &&
                        (!NpcStateSameOptional(
                            actor._activeActionAsset,
                            actionAsset) ||
                         !NpcStateSameOptional(
                            actor._activeActionInstance,
                            actionSequence))) ||
                    (targetStatus != NpcObservationStatus.Absent &&
                        !NpcStateSameOptional(
                            actor._activeStimuli,
                            stimulus)))
                {
                    status = NpcStateReadStatus.BindingChanged;
                    return false;
                }
                // The network component's transform must lie inside root's hierarchy, which ties
                // the found actor to this entity's object tree.
                Transform networkTransform = network.transform;
                if (!NpcStateLive(networkTransform) ||
                    !networkTransform.IsChildOf(root))
                {
                    status = NpcStateReadStatus.BindingChanged;
                    return false;
                }

                status = CheckNpcStateContext();
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                snapshot = new NpcStateSnapshot(
                    networkId,
                    actorId,
                    logicalId,
                    worldSimId,
                    isOwner,
                    active,
                    dead,
                    stateId,
                    stateName,
                    truncated,
                    actionStatus,
                    action,
                    targetStatus,
                    target);
                // Unavailable outranks Truncated. For example, an unavailable action together with
                // a long state name reports Unavailable, while a long name alone reports
                // Truncated. In both cases the snapshot is still returned with true.
                status = snapshot.HasUnavailableObservations
                    ? NpcStateReadStatus.Unavailable
                    : snapshot.IsTruncated
                        ? NpcStateReadStatus.Truncated
                        : NpcStateReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = NpcStateReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
        }

        /// <summary>
        /// Maps the shared active-NPC context check onto this file's status type: Success,
        /// WrongThread and NotServer map one to one, and every other value becomes Unavailable.
        /// </summary>
        private static NpcStateReadStatus CheckNpcStateContext()
        {
            ActiveNpcReadStatus published = CheckActiveNpcContext();
            switch (published)
            {
                case ActiveNpcReadStatus.Success:
                    return NpcStateReadStatus.Success;
                case ActiveNpcReadStatus.WrongThread:
                    return NpcStateReadStatus.WrongThread;
                case ActiveNpcReadStatus.NotServer:
                    return NpcStateReadStatus.NotServer;
            }
            return NpcStateReadStatus.Unavailable;
        }

        /// <summary>
        /// Depth-first search of the hierarchy under root, using a fixed array as an explicit
        /// stack, for the single VailActorNetworked bound to entity. Subtrees that carry a
        /// different Bolt entity are skipped whole. Two budgets share MaximumNpcStateLookupEntries:
        /// components inspected, and nodes visited plus nodes still queued. Exceeding either gives
        /// LookupLimitExceeded, finding no match gives NpcUnavailable, and finding two gives
        /// AmbiguousActor.
        /// </summary>
        private static NpcStateReadStatus FindNpcStateActor(
            BoltEntity entity,
            Transform root,
            out VailActorNetworked network,
            out VailActor actor)
        {
            network = null;
            actor = null;
            // The array never overflows, because the child check below keeps stackCount at or
            // below the limit minus visited after each push, and visited is at least 1 by then.
            Transform[] stack = new Transform[MaximumNpcStateLookupEntries];
            stack[0] = root;
            int stackCount = 1;
            int visited = 0;
            int lookups = 0;
            while (stackCount != 0)
            {
                // Nodes are popped from the end, so children are visited last to first. The order
                // does not change the result, because a second match fails the search wherever it
                // is found.
                Transform node = stack[--stackCount];
                visited++;
                if (!NpcStateLive(node))
                {
                    return NpcStateReadStatus.BindingChanged;
                }

                // A node with its own, different Bolt entity belongs to another networked object.
                // Skipping it here also skips its whole subtree, since children are pushed only
                // further down.
                if (node.TryGetComponent(out BoltEntity ownedEntity) &&
                    !NpcStateSame(ownedEntity, entity))
                {
                    continue;
                }
                Il2CppArrayBase<VailActorNetworked> views =
                    node.GetComponents<VailActorNetworked>();
                if (views is null || views.WasCollected)
                {
                    return NpcStateReadStatus.Unavailable;
                }
                // The check is written as a subtraction against the remaining budget, so it cannot
                // overflow. For example, with a limit of 8 and 6 components already seen, a node
                // with 3 components fails.
                if (views.Length > MaximumNpcStateLookupEntries - lookups)
                {
                    return NpcStateReadStatus.LookupLimitExceeded;
                }
                lookups += views.Length;
                foreach (VailActorNetworked candidate in views)
                {
                    // Components bound to another entity are ignored, but a component bound to
                    // this entity whose actor does not link back fails the search as Unavailable
                    // instead of being skipped.
                    if (!NpcStateLive(candidate) ||
                        !NpcStateSame(candidate._entity, entity))
                    {
                        continue;
                    }
                    VailActor candidateActor = candidate._vailActor;
                    if (!NpcStateLive(candidateActor) ||
                        !NpcStateSame(
                            candidateActor._actorNetworked,
                            candidate))
                    {
                        return NpcStateReadStatus.Unavailable;
                    }
                    // A second matching component anywhere in the tree is ambiguous, even if the
                    // first one has already been recorded.
                    if (network is not null)
                    {
                        return NpcStateReadStatus.AmbiguousActor;
                    }
                    network = candidate;
                    actor = candidateActor;
                }

                int children = node.childCount;
                // visited already counts this node. For example, with a limit of 8, 3 nodes
                // visited and 2 queued, a node with 4 children fails because 4 > 8 - 3 - 2.
                if (children > MaximumNpcStateLookupEntries - visited - stackCount)
                {
                    return NpcStateReadStatus.LookupLimitExceeded;
                }
                for (int index = 0; index < children; index++)
                {
                    stack[stackCount++] = node.GetChild(index);
                }
                // The child count is read again after pushing; a different value means the
                // hierarchy was edited during the walk.
                if (node.childCount != children)
                {
                    return NpcStateReadStatus.BindingChanged;
                }
            }
            return network is null
                ? NpcStateReadStatus.NpcUnavailable
                : NpcStateReadStatus.Success;
        }

        /// <summary>
        /// Copies the actor's active action asset and running sequence into an observation. It
        /// reports Absent when neither exists, and Unavailable when one exists but is not live, or
        /// when one stops being live or the sequence's target changes during copying. Either of the
        /// two may be null on its own, and its fields are then null in the observation.
        /// </summary>
        private static NpcObservationStatus CopyNpcStateAction(
            VailActor actor,
            MaeSequence asset,
            MaeSequence sequence,
            out NpcActionObservation observation)
        {
            observation = null;
            if (asset is null && sequence is null)
            {
                return NpcObservationStatus.Absent;
            }
            if ((asset is not null && !NpcStateLive(asset)) ||
                (sequence is not null && !NpcStateLive(sequence)))
            {
                return NpcObservationStatus.Unavailable;
            }
            bool truncated = false;
            string assetName = asset is null
                ? null
                : CopyNpcStateName(asset.name, ref truncated);
            // actorMatchesTarget is null when there is no sequence, or when the target is non-null
            // but not a usable native object. A null target gives false, because NpcStateSame
            // requires both sides to be native.
            IMaeAnimator target = sequence is null ? null : sequence._target;
            bool? actorMatchesTarget = sequence is not null &&
                (target is null || NpcStateNative(target))
                ? NpcStateSame(target, actor)
                : (bool?)null;
            observation = new NpcActionObservation(
                asset is null ? (int?)null : asset.GetInstanceID(),
                assetName,
                truncated,
                sequence is null ? (int?)null : sequence.GetInstanceID(),
                sequence is null ? (int?)null : sequence._current,
                sequence is null ? (bool?)null : sequence._InUse_k__BackingField,
                sequence is null ? (bool?)null : sequence._ended,
                sequence is null ? (bool?)null : sequence._interrupted,
                sequence is null ? (bool?)null : sequence._failed,
                actorMatchesTarget);
            // The recheck after copying makes sure the fields came from objects that were still
            // live; on failure the partly built observation is discarded.
            if ((asset is not null && !NpcStateLive(asset)) ||
                (sequence is not null &&
                    (!NpcStateLive(sequence) ||
                     !NpcStateSameOptional(sequence._target, target))))
            {
                observation = null;
                return NpcObservationStatus.Unavailable;
            }
            return NpcObservationStatus.Available;
        }

        /// <summary>
        /// Copies the actor's active stimulus into an observation: its active flag, the stimulus
        /// position, and the target transform's instance id and world position, with both positions
        /// converted to System.Numerics vectors.
        /// </summary>
        private static NpcObservationStatus CopyNpcStateTarget(
            VailActor.ActiveStimuliInfo stimulus,
            out NpcTargetObservation observation)
        {
            observation = null;
            if (stimulus is null)
            {
                return NpcObservationStatus.Absent;
            }
            if (!NpcStateNative(stimulus))
            {
                return NpcObservationStatus.Unavailable;
            }
            bool active = stimulus._active;
            bool hasPosition = stimulus._hasPosition;
            System.Numerics.Vector3? stimulusPosition = null;
            // A position is kept only when the stimulus claims one and every component is finite.
            // A non-finite position is dropped instead of failing the read.
            if (hasPosition)
            {
                Vector3 position = stimulus._position;
                if (Finite(position))
                {
                    stimulusPosition =
                        new System.Numerics.Vector3(
                            position.x,
                            position.y,
                            position.z);
                }
            }
            Transform targetTransform = stimulus._transform;
            // A destroyed or collected transform yields neither an id nor a position.
            int? transformId = NpcStateLive(targetTransform)
                ? targetTransform.GetInstanceID()
                : (int?)null;
            System.Numerics.Vector3? transformPosition = null;
            if (transformId.HasValue)
            {
                Vector3 position = targetTransform.position;
                if (Finite(position))
                {
                    transformPosition =
                        new System.Numerics.Vector3(
                            position.x,
                            position.y,
                            position.z);
                }
            }
            // finite is true only when every position that should exist was copied. For example,
            // hasPosition true with a NaN coordinate, or a transform reference that is non-null
            // but destroyed, makes it false, while no claimed position and a null transform make
            // it true.
            bool finite = (!hasPosition || stimulusPosition.HasValue) &&
                (targetTransform is null ||
                 (transformId.HasValue && transformPosition.HasValue));
            // The stimulus and its transform reference are rechecked after reading; a replaced
            // transform or a changed instance id makes the observation Unavailable.
            if (!NpcStateNative(stimulus) ||
                !NpcStateSameOptional(stimulus._transform, targetTransform) ||
                (transformId.HasValue &&
                    (!NpcStateLive(targetTransform) ||
                     targetTransform.GetInstanceID() != transformId.Value)))
            {
                return NpcObservationStatus.Unavailable;
            }
            observation = new NpcTargetObservation(
                active,
                hasPosition,
                stimulusPosition,
                transformId,
                transformPosition,
                finite);
            return NpcObservationStatus.Available;
        }

        /// <summary>
        /// Returns name unchanged when it is null or within MaximumNpcStateNameLength; otherwise it
        /// cuts the name to that length and sets truncated. The flag is never cleared here, so it
        /// accumulates across calls that share it.
        /// </summary>
        private static string CopyNpcStateName(
            string name,
            ref bool truncated)
        {
            if (name == null || name.Length <= MaximumNpcStateNameLength)
            {
                return name;
            }
            truncated = true;
            int length = MaximumNpcStateNameLength;
            // Steps back one char when the cut would split a surrogate pair. For example, with a
            // limit of 4 and a pair at positions 3 and 4, the result keeps only the first 3 chars.
            if (char.IsHighSurrogate(name[length - 1]) &&
                char.IsLowSurrogate(name[length]))
            {
                length--;
            }
            return name.Substring(0, length);
        }

        /// <summary>
        /// Native means the wrapper exists, is not marked collected and holds a non-zero pointer.
        /// It says nothing about whether a Unity object has been destroyed.
        /// </summary>
        private static bool NpcStateNative(Il2CppObjectBase value)
        {
            return value != null && !value.WasCollected &&
                value.Pointer != IntPtr.Zero;
        }

        /// <summary>
        /// Live adds the Unity object's boolean conversion, which is false for a destroyed object.
        /// </summary>
        private static bool NpcStateLive(UnityEngine.Object value)
        {
            return NpcStateNative(value) && value;
        }

        /// <summary>
        /// Identity is decided by native pointer, so two different managed wrappers for the same
        /// native object compare equal; a non-native side on either end gives false.
        /// </summary>
        private static bool NpcStateSame(
            Il2CppObjectBase left,
            Il2CppObjectBase right)
        {
            return NpcStateNative(left) && NpcStateNative(right) &&
                left.Pointer == right.Pointer;
        }

        /// <summary>
        /// Null on both sides counts as the same; null on only one side, or a non-native side, does
        /// not.
        /// </summary>
        private static bool NpcStateSameOptional(
            Il2CppObjectBase left,
            Il2CppObjectBase right)
        {
            return left != null
                ? NpcStateSame(left, right)
                : right == null;
        }

        /// <summary>
        /// Reads current and maximum health for one NPC through NpcActorProbe: bind by network id,
        /// read, then check the context again. Any non-Success status from binding or reading is
        /// returned unchanged, with no snapshot. The snapshot carries the probe's identity fields
        /// and the Time.frameCount of the final step.
        /// </summary>
        public static bool TryReadNpcHealth(
            ulong networkId,
            out NpcHealthSnapshot snapshot,
            out NpcStateReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckNpcStateContext();
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                NpcActorProbe actor;
                status = NpcActorProbe.TryBind(
                    networkId,
                    out actor);
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                float current;
                float maximum;
                bool finite;
                status = actor.TryRead(
                    out current,
                    out maximum,
                    out finite);
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                status = CheckNpcStateContext();
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                snapshot = new NpcHealthSnapshot(
                    networkId,
                    actor.ActorInstanceId,
                    actor.ActorTypeId,
                    actor.IsServerOwned,
                    current,
                    maximum,
                    finite,
                    Time.frameCount);
                return true;
            }
            catch (Exception exception)
            {
                status = NpcStateReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
        }

        /// <summary>
        /// Reads one damage node of an NPC, selected by damageNodeId. The node is found and its
        /// fields captured, then the search is repeated. The controller, node list, count, node and
        /// fields must all match, and the probe must still be current; otherwise the result is
        /// BindingChanged.
        /// </summary>
        public static bool TryReadNpcDamageNode(
            ulong npcNetworkId,
            int damageNodeId,
            out NpcDamageNodeSnapshot snapshot,
            out NpcStateReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckNpcStateContext();
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                NpcActorProbe actor;
                status = NpcActorProbe.TryBind(
                    npcNetworkId,
                    out actor);
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                VailActor vail = actor.Actor;
                DamageController controller;
                Il2CppSystem.Collections.Generic.List<DamageNode> nodes;
                int count;
                DamageNode node;
                status = FindNpcDamageNode(
                    vail,
                    damageNodeId,
                    out controller,
                    out nodes,
                    out count,
                    out node);
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                // The fields captured here are the ones placed in the snapshot; the second capture
                // below is only compared against them.
                DamageNodeFields fields = new DamageNodeFields(
                    node,
                    true);
                if (!fields.Valid())
                {
                    status = NpcStateReadStatus.DamageNodeUnavailable;
                    return false;
                }
                DamageController secondController;
                Il2CppSystem.Collections.Generic.List<DamageNode> secondNodes;
                int secondCount;
                DamageNode secondNode;
                // The second search's own status is not reported: any failure in it counts as
                // BindingChanged.
                if (FindNpcDamageNode(
                        vail,
                        damageNodeId,
                        out secondController,
                        out secondNodes,
                        out secondCount,
                        out secondNode) !=
                    NpcStateReadStatus.Success ||
                    !NpcStateSame(secondController, controller) ||
                    !NpcStateSame(secondNodes, nodes) ||
                    secondCount != count ||
                    !NpcStateSame(secondNode, node) ||
                    !fields.MatchesNode(secondNode) ||
                    !fields.MatchesFields(
                        new DamageNodeFields(secondNode, true)) ||
                    !actor.IsCurrent())
                {
                    status = NpcStateReadStatus.BindingChanged;
                    return false;
                }
                status = CheckNpcStateContext();
                if (status != NpcStateReadStatus.Success)
                {
                    return false;
                }
                snapshot = new NpcDamageNodeSnapshot(
                    npcNetworkId,
                    actor.ActorInstanceId,
                    actor.ActorTypeId,
                    actor.IsServerOwned,
                    damageNodeId,
                    fields,
                    Time.frameCount);
                return true;
            }
            catch (Exception exception)
            {
                status = NpcStateReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
        }

        /// <summary>
        /// Scans the node list of the actor's damage controller, in order, for the first node whose
        /// id equals damageNodeId. A bad entry or an unreadable id before the match aborts the scan
        /// instead of being skipped. A list longer than MaximumNpcStateLookupEntries is refused as
        /// LookupLimitExceeded, and no match gives DamageNodeUnavailable.
        /// </summary>
        private static NpcStateReadStatus FindNpcDamageNode(
            VailActor actor,
            int damageNodeId,
            out DamageController controller,
            out Il2CppSystem.Collections.Generic.List<DamageNode> nodes,
            out int count,
            out DamageNode node)
        {
            nodes = null;
            count = 0;
            node = null;
            controller = actor._damageController;
            if (!NpcStateLive(controller))
            {
                return NpcStateReadStatus.DamageNodeUnavailable;
            }
            nodes = controller._damageNodes;
            if (!NpcStateNative(nodes))
            {
                return NpcStateReadStatus.DamageNodeUnavailable;
            }
            count = nodes.Count;
            // A negative count from the native list is treated as unreadable.
            if (count < 0)
            {
                return NpcStateReadStatus.DamageNodeUnavailable;
            }
            if (count > MaximumNpcStateLookupEntries)
            {
                return NpcStateReadStatus.LookupLimitExceeded;
            }
            for (int index = 0; index < count; index++)
            {
                DamageNode candidate = nodes[index];
                if (!NpcStateNative(candidate))
                {
                    return NpcStateReadStatus.DamageNodeUnavailable;
                }
                NpcStateReadStatus identityStatus = ReadDamageNodeId(
                    candidate,
                    out int candidateId);
                if (identityStatus != NpcStateReadStatus.Success)
                {
                    // The id reader's own status is passed through, so one unreadable entry fails
                    // the lookup even when a later entry would have matched.
                    return identityStatus;
                }
                if (candidateId != damageNodeId)
                {
                    continue;
                }
                // The first entry with the id is the result, and later duplicates are never
                // examined. node is set before the liveness check, so it is non-null even when
                // that check fails.
                node = candidate;
                if (!NpcStateLive(candidate) ||
                    !NpcStateLive(candidate.gameObject))
                {
                    return NpcStateReadStatus.DamageNodeUnavailable;
                }
                return NpcStateReadStatus.Success;
            }
            return NpcStateReadStatus.DamageNodeUnavailable;
        }
    }
}
