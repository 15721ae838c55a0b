/*
 * Keeps track of which networked Bolt entity stands for a player, and lets the server swap a
 * remote player's character for a server-owned replacement during a migration. A PlayerHandle
 * binds an entity, its native attachment and its packed network id. Later checks retire the handle
 * whenever any of these, or the session, no longer match. A migration runs in order: prepare
 * reserves the original binding in PlayerIdentityReservations, commit moves it to
 * MigratedPlayerIdentities and points the connection's UserData at the replacement, and cancel
 * drops an unattempted reservation. A Harmony prefix on the native connection-to-entity lookup
 * then returns the replacement for migrated sessions, until a native respawn lets the identity be
 * released.
 */
using HarmonyLib;
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using Dortelio.Loader;
using Sons.Multiplayer;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// Returns true only for a live, unretired local-player binding that still matches
    /// LocalPlayer.Entity, where that entity is owned here, has no source connection and has a live
    /// transform. Apart from a null or non-local argument, every false path either retires the
    /// binding or hands it to RejectPlayerAttachment, so callers must expect a retired binding
    /// after false.
    /// </summary>
    internal static bool IsLocalPlayerBindingCurrent(PlayerHandle binding)
    {
        try
        {
            WorldReadStatus status = CheckContext();
            if (status != WorldReadStatus.Success)
            {
                // The binding is retired only when the context check reports NotServer because
                // Bolt stopped or is no longer the server. Any other failed status leaves the
                // binding intact for a later retry.
                RetireAfterBoltStop(binding, status);
                return false;
            }
            if (binding == null || binding.IsRetired || !binding.IsLocalPlayer || binding.SourceSession != null)
                return false;
            // A dedicated server has no local player, so any local binding here is permanently
            // stale.
            if (GameServerManager.IsDedicatedServer)
                return RetirePlayerBinding(binding, out _);
            BoltEntity currentPlayer = LocalPlayer.Entity;
            // A different attached entity retires the binding. A merely missing entity retires it
            // only if its own attachment has ended.
            if (!MatchesPlayerAttachment(binding, currentPlayer))
                return RejectPlayerAttachment(binding, currentPlayer, out _);
            if (!currentPlayer.isOwner || currentPlayer.source != null)
                return RetirePlayerBinding(binding, out _);
            UnityEngine.Transform transform = currentPlayer.transform;
            if (transform == null || transform.WasCollected || !transform)
                return RetirePlayerBinding(binding, out _);
            // The attachment is matched again after the ownership and transform reads, and this
            // second check decides the result.
            return MatchesPlayerAttachment(binding, currentPlayer) ||
                RejectPlayerAttachment(binding, currentPlayer, out _);
        }
        catch (Exception exception)
        {
            // On an exception, the binding is retired only if its attachment has clearly ended, so
            // a transient failure does not discard a still-valid binding.
            RetireEndedPlayerBinding(binding);
            ReportFailure(exception);
            return false;
        }
    }

    /// <summary>
    /// Builds a PlayerHandle for a live, attached entity. A local player must be server-owned with
    /// no source connection. A remote player must belong to the given connection and session. The
    /// handle's network id and source session come from the observation taken by TryCapture.
    /// </summary>
    private static bool CapturePlayerBinding(
        BoltEntity player,
        BoltConnection connection,
        ServerSession session,
        bool local,
        out PlayerHandle binding,
        out WorldReadStatus status)
    {
        binding = null;
        // Every early false return reports EntityUnavailable. Only the full success path
        // overwrites it.
        status = WorldReadStatus.EntityUnavailable;
        if (player == null || player.WasCollected || !player || !player.isAttached)
            return false;
        global::Bolt.Entity attachment = player._entity;
        if (attachment == null || attachment.WasCollected)
            return false;
        EntityObservation observation;
        if (!TryCapture(player, null, null, out observation) ||
            !local && !MatchesPlayerSession(player, connection, session) ||
            local && (!observation.IsServerOwned || observation.SourceConnectionId.HasValue))
            return false;
        PlayerHandle newBinding = new PlayerHandle(
            player,
            attachment,
            observation.SourceSession,
            local,
            observation.NetworkId,
            session);
        // The handle is matched again after construction. If the attachment or session changed in
        // between, the new handle is retired instead of being returned stale.
        if (!MatchesPlayerAttachment(newBinding, player) ||
            !local && !MatchesPlayerSession(player, connection, session))
        {
            newBinding.Retire();
            return false;
        }
        binding = newBinding;
        status = WorldReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Matches by native pointer identity, not by reference. The current entity must be the same
    /// native object as the bound player, be attached, and carry the bound attachment and the bound
    /// packed network id. For example, the same object re-attached under a new id fails the last
    /// test.
    /// </summary>
    private static bool MatchesPlayerAttachment(PlayerHandle binding, BoltEntity current)
    {
        BoltEntity player = binding.Player;
        global::Bolt.Entity attachment = binding.Attachment;
        if (binding.IsRetired || player == null || player.WasCollected || !player ||
            attachment == null || attachment.WasCollected || current == null ||
            current.WasCollected || !current || !current.isAttached || current.Pointer != player.Pointer)
            return false;
        global::Bolt.Entity currentAttachment = current._entity;
        return currentAttachment != null && !currentAttachment.WasCollected &&
            currentAttachment.Pointer == attachment.Pointer &&
            current.networkId.PackedValue == binding.NetworkId;
    }

    /// <summary>
    /// Needs no current entity, unlike MatchesPlayerAttachment. The binding has ended once the
    /// player or attachment is gone, the attachment is detached, or the player's native entity now
    /// points elsewhere. False only means the binding might still recover.
    /// </summary>
    private static bool HasPlayerAttachmentEnded(PlayerHandle binding)
    {
        BoltEntity player = binding.Player;
        global::Bolt.Entity attachment = binding.Attachment;
        if (player == null || player.WasCollected || !player || attachment == null ||
            attachment.WasCollected || !attachment.IsAttached)
            return true;
        global::Bolt.Entity current = player._entity;
        return current == null || current.WasCollected || current.Pointer != attachment.Pointer;
    }

    /// <summary>
    /// Shared exit: it retires the binding, reports BindingChanged and always returns false, so
    /// callers can return its result directly.
    /// </summary>
    private static bool RetirePlayerBinding(PlayerHandle binding, out WorldReadStatus status)
    {
        binding.Retire();
        status = WorldReadStatus.BindingChanged;
        return false;
    }

    /// <summary>
    /// Separates permanent from temporary failure. An ended attachment or a session with ClosedAt
    /// set retires the binding. Otherwise the binding is kept and the caller's status is reported.
    /// </summary>
    private static bool RejectPlayerBinding(
        PlayerHandle binding,
        WorldReadStatus unavailable,
        out WorldReadStatus status)
    {
        if (HasPlayerAttachmentEnded(binding) ||
            binding.PlayerSession is { ClosedAt: not null })
            return RetirePlayerBinding(binding, out status);
        status = unavailable;
        return false;
    }

    /// <summary>
    /// Another attached entity in the player's place is a permanent change. Anything else falls
    /// back to RejectPlayerBinding with EntityUnavailable.
    /// </summary>
    private static bool RejectPlayerAttachment(
        PlayerHandle binding,
        BoltEntity current,
        out WorldReadStatus status)
    {
        BoltEntity player = binding.Player;
        if (player != null && current != null && !current.WasCollected && current &&
            current.isAttached && current.Pointer != player.Pointer)
            return RetirePlayerBinding(binding, out status);
        return RejectPlayerBinding(binding, WorldReadStatus.EntityUnavailable, out status);
    }

    /// <summary>
    /// A session that is still current and not migrated no longer owns this binding, so the binding
    /// is retired. Otherwise the result is SessionUnavailable, or retirement if the attachment
    /// ended or the session closed.
    /// </summary>
    private static bool RejectPlayerSession(PlayerHandle binding, out WorldReadStatus status)
    {
        if (binding.PlayerSession.IsCurrent &&
            !MigratedPlayerIdentities.ContainsKey(binding.PlayerSession))
        {
            return RetirePlayerBinding(binding, out status);
        }

        return RejectPlayerBinding(binding, WorldReadStatus.SessionUnavailable, out status);
    }

    private static void RetireEndedPlayerBinding(PlayerHandle binding)
    {
        if (binding != null && HasPlayerAttachmentEnded(binding))
            binding.Retire();
    }

    private static void RetireAfterBoltStop(PlayerHandle binding, WorldReadStatus status)
    {
        if (status == WorldReadStatus.NotServer && (!BoltNetwork.isRunning || !BoltNetwork.isServer))
            binding?.Retire();
    }

    /// <summary>
    /// The public entry passes preparing as false, so only a Prepared migration can be reserved
    /// through it.
    /// </summary>
    public static bool TryPreparePlayerIdentityMigration(
        ServerSession playerSession,
        BoltMigrationSession migration,
        out PlayerIdentityMigration identity,
        out string detail)
    {
        return PreparePlayerIdentityMigration(
            playerSession, migration, false, out identity, out detail);
    }

    /// <summary>
    /// Reserves the remote player's current binding for a destination migration. It first releases
    /// an earlier migrated identity if a native respawn ended it. It then reuses a matching
    /// reservation or captures and validates a new binding. Detail keeps the generic message on
    /// every false return except an exception.
    /// </summary>
    private static bool PreparePlayerIdentityMigration(
        ServerSession playerSession,
        BoltMigrationSession migration,
        bool preparing,
        out PlayerIdentityMigration identity,
        out string detail)
    {
        identity = null;
        detail = "A prepared client-to-server migration and the original player attachment are required.";
        // Identity tables change only on the owner thread, and the flag refuses a nested call
        // while another identity change is running.
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId) ||
            _changingPlayerIdentity)
        {
            return false;
        }
        _changingPlayerIdentity = true;
        try
        {
            // && binds tighter than ||, so status passes if it is Prepared, or if it is Preparing
            // while preparing. The public entry point passes preparing as false and accepts only
            // Prepared.
            if (!_playerIdentityHooksInstalled || CheckContext() != WorldReadStatus.Success ||
                playerSession == null || migration == null ||
                migration.Role != BoltMigrationRole.Destination ||
                migration.Status != BoltMigrationStatus.Prepared &&
                    (!preparing || migration.Status != BoltMigrationStatus.Preparing) ||
                migration.Snapshot == null ||
                !ReferenceEquals(migration.Peer.ServerSession, playerSession) ||
                !migration.Peer.IsCurrent)
            {
                return false;
            }
            // A session that already holds a migrated identity can be prepared again only after
            // TryReleaseIdentityAfterNativeRespawn releases it.
            if (MigratedPlayerIdentities.TryGetValue(playerSession, out PlayerIdentityMigration previousIdentity) &&
                !TryReleaseIdentityAfterNativeRespawn(
                    previousIdentity,
                    ServerSessions.ResolveCurrent(playerSession)))
            {
                return false;
            }
            // Repeating prepare for the same migration returns the same reservation, provided it
            // is not expired or attempted and its original binding still validates. A different
            // migration for the session is refused.
            if (PlayerIdentityReservations.TryGetValue(playerSession, out PlayerIdentityMigration existing))
            {
                if (!ReferenceEquals(existing.Migration, migration) || existing.Expired ||
                    existing.Attempted ||
                    !TryValidatePlayerBinding(existing.Original, out _))
                {
                    return false;
                }
                identity = existing;
                detail = "The exact player identity is already reserved for this migration.";
                return true;
            }
            // The captured binding must carry the snapshot's old network id, come from this very
            // session, and use the player network prefab.
            if (!TryCapturePlayerBinding(
                    playerSession, out PlayerHandle binding, out _) ||
                binding.NetworkId != migration.Snapshot.Plan.OldNetworkId ||
                !ReferenceEquals(binding.SourceSession, playerSession) ||
                binding.Player.prefabId != BoltPrefabs.PlayerNetwork)
            {
                return false;
            }
            IPlayerState state = binding.Player.GetState<IPlayerState>();
            BoltConnection connection = ControlTransport.Resolve(migration.Peer);
            // With allowEmpty false, the peer's connection UserData must already name the original
            // player.
            if (state == null || state.WasCollected || connection == null ||
                connection.WasCollected ||
                !MatchesPlayerAttachment(binding, binding.Player) ||
                !MatchesIdentityUserData(connection, binding.Player, false))
            {
                return false;
            }

            identity = new PlayerIdentityMigration(playerSession, migration, binding);
            PlayerIdentityReservations.Add(playerSession, identity);
            detail =
                "Player identity reserved; full preservation, input handoff and all-peer repair are still required.";
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception type name is placed in detail.
            detail = "Player identity preparation failed (" + exception.GetType().Name + ").";
            return false;
        }
        finally
        {
            _changingPlayerIdentity = false;
        }
    }

    /// <summary>
    /// Publishes the replacement for a reserved identity. Rejected means nothing was changed.
    /// Unconfirmed means publication was attempted and may have partly taken effect. Applied means
    /// the read-back confirmed that lookup and UserData refer to the replacement.
    /// </summary>
    public static BoltMigrationMutationResult CommitPlayerIdentityMigration(
        PlayerIdentityMigration identity,
        BoltMigrationBarrier barrier,
        out string detail)
    {
        detail = "Use the original server thread and a completed, controlled player migration.";
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId) ||
            _changingPlayerIdentity)
        {
            // A refused call still reports Unconfirmed for an already attempted identity, so a
            // caller cannot mistake partial effects for a clean rejection.
            return identity != null && identity.Attempted
                ? BoltMigrationMutationResult.Unconfirmed
                : BoltMigrationMutationResult.Rejected;
        }
        _changingPlayerIdentity = true;
        try
        {
            if (identity == null || identity.Expired || !_playerIdentityHooksInstalled ||
                CheckContext() != WorldReadStatus.Success)
            {
                return BoltMigrationMutationResult.Rejected;
            }
            // An attempted identity is never published again. The result only reflects whether
            // ResolveMigratedPlayer currently yields the replacement.
            if (identity.Attempted)
            {
                detail = "An attempted identity publication is not replayed.";
                return ResolveMigratedPlayer(identity) != null
                    ? BoltMigrationMutationResult.Applied
                    : BoltMigrationMutationResult.Unconfirmed;
            }
            // The reservation must still be active for this exact identity. The replacement is
            // read through the barrier and must be a controlled server player. UserData may be
            // empty or still name the original player, but nothing else.
            if (!PlayerIdentityReservations.TryGetValue(identity.PlayerSession, out PlayerIdentityMigration activeIdentity) ||
                    !ReferenceEquals(activeIdentity, identity) ||
                    !identity.Migration.TryReadDestinationForIdentity(
                        identity.PlayerSession,
                        barrier,
                        out BoltEntity replacement) ||
                    !IsControlledServerPlayer(identity, replacement, out BoltConnection replacementConnection) ||
                    !MatchesIdentityUserData(replacementConnection, identity.Original.Player, true))
            {
                return BoltMigrationMutationResult.Rejected;
            }
            PlayerHandle original = identity.Original;
            // The original must be fully detached, and its old network id must no longer resolve,
            // so two entities never claim the same identity.
            if (original.Player == null || original.Player.WasCollected ||
                original.Attachment.WasCollected || original.Attachment.IsAttached ||
                original.Player.isAttached ||
                BoltNetwork.FindEntity(new Bolt.NetworkId(original.NetworkId)) != null)
            {
                return BoltMigrationMutationResult.Rejected;
            }
            global::Bolt.Entity attachment = replacement._entity;
            if (attachment == null || attachment.WasCollected || !attachment.IsAttached)
                return BoltMigrationMutationResult.Rejected;
            identity.Replacement = new PlayerHandle(
                replacement,
                attachment,
                null,
                false,
                replacement.networkId.PackedValue,
                identity.PlayerSession);
            // Attempted and the migrated-table entry are recorded before the native UserData
            // write. Any failure from here on yields Unconfirmed, and the publication is not
            // replayed.
            identity.Attempted = true;
            MigratedPlayerIdentities.Add(identity.PlayerSession, identity);

            replacementConnection.UserData = replacement;
            // Reads everything back after the write: UserData, the barrier's destination, the same
            // native pointer, control by the peer's connection, and the replacement attachment.
            if (!MatchesIdentityUserData(replacementConnection, replacement, false) ||
                !identity.Migration.TryReadDestinationForIdentity(
                    identity.PlayerSession,
                    barrier,
                    out BoltEntity publishedIdentity) ||
                    publishedIdentity.Pointer != replacement.Pointer ||
                    !IsControlledServerPlayer(identity, publishedIdentity, out _) ||
                    !MatchesPlayerAttachment(identity.Replacement, publishedIdentity))
            {
                detail = "Native player identity publication has unconfirmed effects; automatic replay is disabled.";
            return BoltMigrationMutationResult.Unconfirmed;
            }
            // Committed must be set before ResolveMigratedPlayer will return the replacement. Then
            // the original is retired, the reservation removed and the migration reference
            // cleared.
            identity.Committed = true;
            original.Retire();
            PlayerIdentityReservations.Remove(identity.PlayerSession);
            identity.Migration = null;
            detail = "Character lookup and native validator identity now refer to the exact server-owned replacement.";
            return BoltMigrationMutationResult.Applied;
        }
        catch (Exception exception)
        {
            detail = "Player identity publication failed (" + exception.GetType().Name + ").";
            // An exception before the attempt leaves nothing changed and gives Rejected. After the
            // attempt it gives Unconfirmed.
            return identity != null && identity.Attempted
                ? BoltMigrationMutationResult.Unconfirmed
                : BoltMigrationMutationResult.Rejected;
        }
        finally
        {
            _changingPlayerIdentity = false;
        }
    }

    /// <summary>
    /// Cancels only an unattempted, unexpired reservation that is still the active one for its
    /// session and whose original binding still validates. It removes the reservation and expires
    /// the identity, so an attempted or committed identity cannot be cancelled here.
    /// </summary>
    public static bool TryCancelPlayerIdentityMigration(PlayerIdentityMigration identity)
    {
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId) ||
            _changingPlayerIdentity)
        {
            return false;
        }
        _changingPlayerIdentity = true;
        try
        {
            if (identity == null || identity.Attempted || identity.Expired ||
                CheckContext() != WorldReadStatus.Success ||
                !PlayerIdentityReservations.TryGetValue(identity.PlayerSession, out PlayerIdentityMigration active) ||
                !ReferenceEquals(identity, active) ||
                !TryValidatePlayerBinding(identity.Original, out _))
            {
                return false;
            }
            PlayerIdentityReservations.Remove(identity.PlayerSession);
            identity.Expire();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _changingPlayerIdentity = false;
        }
    }

    /// <summary>
    /// The interlocked exchange marks the install as tried before the prerequisites are checked. An
    /// unsupported first call therefore disables the hook for the rest of the process. If patching
    /// fails, _playerIdentityHooksInstalled stays false, and prepare and commit then reject.
    /// </summary>
    internal static void InstallPlayerIdentityHooks(
        HarmonySupportSnapshot support,
        Action<string> warning)
    {
        if (Interlocked.Exchange(ref _playerIdentityInstallAttempted, 1) != 0)
            return;
        if (support?.SafeForHarmonyPatches != true || !GameBuild.SupportsServerCore ||
            !ServerSessions.HooksInstalled)
        {
            return;
        }
        try
        {
            MethodInfo target = AccessTools.Method(
                typeof(global::Sons.Multiplayer.MultiplayerUtilities),
                "GetEntityFromBoltConnectionForServer",
                new[] { typeof(BoltConnection) });
            // The resolved method must be static and return BoltEntity, matching the prefix's
            // __result type, before it is patched.
            if (target == null || !target.IsStatic || target.ReturnType != typeof(BoltEntity))
                throw new MissingMethodException();
            Harmony load = new Harmony("com.example.sotf.endnightloader.sons-player-identity");
            load.Patch(target, new HarmonyMethod(
                typeof(ServerWorld),
                nameof(BeforeResolvePlayerIdentity))
            { priority = Priority.First });
            _playerIdentityHooksInstalled = true;
        }
        catch (Exception exception)
        {
            warning?.Invoke(
                "Optional player identity migration hook unavailable (" +
                exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the native lookup and uses __result. If another prefix
    /// already skipped the original, this one stays out. Other threads, missing hooks and an empty
    /// migrated table pass straight through.
    /// </summary>
    private static bool BeforeResolvePlayerIdentity(
        BoltConnection __0,
        ref BoltEntity __result,
        bool __runOriginal)
    {
        if (!__runOriginal)
            return false;
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId) ||
            !_playerIdentityHooksInstalled || MigratedPlayerIdentities.Count == 0)
        {
            return true;
        }
        bool controlledConnection = false;
        try
        {
            ServerSession session = ServerSessions.ResolveObserved(__0);
            if (session == null ||
                !MigratedPlayerIdentities.TryGetValue(session, out PlayerIdentityMigration identity))
            {
                return true;
            }
            controlledConnection = true;
            // After a native respawn the identity is released and the native lookup runs normally.
            if (TryReleaseIdentityAfterNativeRespawn(identity, __0))
                return true;
            __result = ResolveMigratedPlayer(identity);
            // ResolveMigratedPlayer yields null when the replacement fails validation. A migrated
            // connection then resolves to no entity rather than falling back to the native lookup.
            return false;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            // For a migrated connection an error yields null with the native lookup skipped. For
            // any other connection the native lookup still runs.
            if (controlledConnection)
                __result = null;
            return !controlledConnection;
        }
    }

    /// <summary>
    /// Returns the replacement only while the identity is committed, unexpired and still the active
    /// migrated entry. The replacement must also remain attached, be controlled by the peer's
    /// connection and be named by UserData. Otherwise it returns null.
    /// </summary>
    private static BoltEntity ResolveMigratedPlayer(PlayerIdentityMigration identity)
    {
        if (!identity.Committed || identity.Expired || CheckContext() != WorldReadStatus.Success ||
            !MigratedPlayerIdentities.TryGetValue(identity.PlayerSession, out PlayerIdentityMigration current) ||
            !ReferenceEquals(current, identity) || identity.Replacement == null ||
            !MatchesPlayerAttachment(identity.Replacement, identity.Replacement.Player) ||
            !IsControlledServerPlayer(
                identity,
                identity.Replacement.Player,
                out BoltConnection connection) ||
            !MatchesIdentityUserData(connection, identity.Replacement.Player, false))
        {
            return null;
        }
        return identity.Replacement.Player;
    }

    /// <summary>
    /// Releases a committed identity once the native game has respawned the player. The replacement
    /// must be detached and its id absent from both BoltNetwork and BoltCore. UserData must name a
    /// new remote-owned player entity on this connection. On success the identity leaves the
    /// migrated table, is expired and its peer retired.
    /// </summary>
    private static bool TryReleaseIdentityAfterNativeRespawn(
        PlayerIdentityMigration identity,
        BoltConnection connection)
    {
        if (identity.Committed && !identity.Expired && identity.Replacement != null &&
            identity.PlayerSession.IsCurrent && CheckContext() == WorldReadStatus.Success &&
            connection != null && !connection.WasCollected &&
            ServerSessions.ResolveCurrent(identity.PlayerSession)?.Pointer == connection.Pointer &&
            MigratedPlayerIdentities.TryGetValue(identity.PlayerSession, out PlayerIdentityMigration current) &&
            ReferenceEquals(current, identity))
        {
            PlayerHandle replacement = identity.Replacement;
            if (replacement.Attachment == null || replacement.Attachment.WasCollected ||
                replacement.Attachment.IsAttached ||
                BoltNetwork.FindEntity(new Bolt.NetworkId(replacement.NetworkId)) != null ||
                BoltCore.FindEntity(new Bolt.NetworkId(replacement.NetworkId)) != null)
            {
                return false;
            }
            BoltEntity owner = connection.UserData?.TryCast<BoltEntity>();
            if (owner == null || owner.WasCollected || !owner ||
                !MatchesPlayerSource(owner, connection) ||
                owner.prefabId != BoltPrefabs.PlayerNetwork || owner.isOwner ||
                owner.networkId.PackedValue == 0 || owner.networkId.PackedValue == replacement.NetworkId ||
                owner.networkId.PackedValue == identity.OldNetworkId ||
                BoltNetwork.FindEntity(owner.networkId)?.Pointer != owner.Pointer)
            {
                return false;
            }
            global::Bolt.Entity attachment = owner._entity;
            // The native entity must be attached and not owned here, point back at this entity,
            // carry the same id, have this connection as its source, and be the entry BoltCore
            // finds for that id.
            if (attachment == null || attachment.WasCollected || !attachment.IsAttached ||
                attachment.IsOwner ||
                attachment.UnityObject?.Pointer != owner.Pointer ||
                attachment.NetworkId.PackedValue != owner.networkId.PackedValue ||
                attachment.Source?.Pointer != connection.Pointer ||
                BoltCore.FindEntity(owner.networkId)?.Pointer != attachment.Pointer)
            {
                return false;
            }
            IPlayerState state = owner.GetState<IPlayerState>();
            if (state == null || state.WasCollected ||
                attachment.Serializer?.Pointer != state.Pointer)
            {
                return false;
            }
            MigratedPlayerIdentities.Remove(identity.PlayerSession);
            identity.Expire();
            PlayerBridge.RetirePeer(identity.Peer);
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when the binding belongs to the peer's session, the migrated identity for that session
    /// is held by this same peer, and the binding's player is the resolved replacement with a
    /// matching attachment.
    /// </summary>
    internal static bool IsCurrentMigratedPlayerBinding(
        PlayerHandle binding,
        ControlPeer peer)
    {
        if (binding == null || binding.IsRetired || peer?.ServerSession == null ||
            !ReferenceEquals(binding.PlayerSession, peer.ServerSession) ||
            !MigratedPlayerIdentities.TryGetValue(
                peer.ServerSession,
                out PlayerIdentityMigration identity) ||
            !ReferenceEquals(identity.Peer, peer))
        {
            return false;
        }
        BoltEntity player = ResolveMigratedPlayer(identity);
        return player != null && player.Pointer == binding.Player.Pointer &&
            MatchesPlayerAttachment(binding, player);
    }

    /// <summary>
    /// The player must be server-owned with no source, use the player prefab and carry the expected
    /// new network id. Its controller must be the peer's connection by pointer and ConnectionId,
    /// and it must be the entity BoltNetwork finds for that id. The connection out value is set
    /// even when the result is false.
    /// </summary>
    private static bool IsControlledServerPlayer(
        PlayerIdentityMigration identity,
        BoltEntity player,
        out BoltConnection connection)
    {
        connection = ControlTransport.Resolve(identity.Peer);
        if (connection == null || connection.WasCollected ||
            !identity.PlayerSession.IsCurrent || player == null ||
            player.WasCollected || !player || !player.isAttached || !player.isOwner ||
            player.source != null || player.prefabId != BoltPrefabs.PlayerNetwork ||
            player.networkId.PackedValue != identity.ExpectedNewNetworkId)
        {
            return false;
        }
        BoltConnection connectionState = player.controller;
        IPlayerState state = player.GetState<IPlayerState>();
        return connectionState != null && !connectionState.WasCollected &&
            connectionState.Pointer == connection.Pointer &&
            connectionState.ConnectionId == connection.ConnectionId &&
            state != null && !state.WasCollected &&
            BoltNetwork.FindEntity(player.networkId)?.Pointer == player.Pointer;
    }

    /// <summary>
    /// UserData matches when it is the same native object as expected. An empty UserData counts as
    /// a match only when allowEmpty is true.
    /// </summary>
    private static bool MatchesIdentityUserData(
        BoltConnection connection,
        BoltEntity expected,
        bool allowEmpty)
    {
        if (connection == null || connection.WasCollected || expected == null ||
            expected.WasCollected)
        {
            return false;
        }
        Il2CppSystem.Object value = connection.UserData;
        return value == null
            ? allowEmpty
            : !value.WasCollected && value.Pointer == expected.Pointer;
    }

    /// <summary>
    /// The session must be current and be the one observed for this connection. An unmigrated
    /// session matches by the player's source. A migrated one matches only the resolved
    /// replacement.
    /// </summary>
    private static bool MatchesPlayerSession(
        BoltEntity player,
        BoltConnection connection,
        ServerSession session)
    {
        if (session == null || !session.IsCurrent || connection == null ||
            connection.WasCollected || !ReferenceEquals(
                ServerSessions.ResolveObserved(connection),
                session))
        {
            return false;
        }
        if (!MigratedPlayerIdentities.TryGetValue(
                session,
                out PlayerIdentityMigration identity))
        {
            return MatchesPlayerSource(player, connection);
        }
        BoltEntity replacement = ResolveMigratedPlayer(identity);
        return replacement != null && player != null && !player.WasCollected &&
            player.Pointer == replacement.Pointer;
    }

    internal static bool PreparePlayerIdentityForSession(
        BoltMigrationSession migration,
        out string detail)
    {
        detail = "This migration does not replace a remote player's identity.";
        // A migration that does not replace a remote player counts as success with nothing to
        // reserve.
        if (!RequiresPlayerIdentity(migration))
            return true;
        // Passes preparing as true, so a migration still in Preparing can reserve here.
        return PreparePlayerIdentityMigration(
            migration.Peer.ServerSession,
            migration,
            true,
            out _,
            out detail);
    }

    internal static bool HasPreparedPlayerIdentity(BoltMigrationSession migration)
    {
        if (!RequiresPlayerIdentity(migration))
            return true;
        // Checks for a live, unattempted reservation tied to this exact migration and peer. It
        // does not revalidate the original binding.
        return PlayerIdentityReservations.TryGetValue(
                migration.Peer.ServerSession,
                out PlayerIdentityMigration identity) &&
            !identity.Expired && !identity.Attempted &&
            ReferenceEquals(identity.Migration, migration) &&
            ReferenceEquals(identity.Peer, migration.Peer);
    }

    internal static bool CancelPreparedPlayerIdentity(BoltMigrationSession migration)
    {
        if (!RequiresPlayerIdentity(migration))
            return true;
        ServerSession session = migration.Peer.ServerSession;
        if (!PlayerIdentityReservations.TryGetValue(
                session,
                out PlayerIdentityMigration identity))
        {
            // With no reservation, cancelling succeeds only if the session has no migrated
            // identity. A committed identity is not undone here.
            return !MigratedPlayerIdentities.ContainsKey(session);
        }
        return ReferenceEquals(identity.Migration, migration) &&
            TryCancelPlayerIdentityMigration(identity);
    }

    /// <summary>
    /// Identity handling applies only to destination migrations that have a server session and
    /// whose snapshot plan names the player network prefab.
    /// </summary>
    private static bool RequiresPlayerIdentity(BoltMigrationSession migration)
    {
        return migration?.Role == BoltMigrationRole.Destination &&
            migration.Peer.ServerSession != null &&
            migration.Snapshot?.Plan.PrefabId == BoltPrefabs.PlayerNetwork.Value;
    }
}
