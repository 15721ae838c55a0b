/*
 * Immutable snapshot types for probes of active NPCs, player population and combat settings. Each
 * takes its values through an internal constructor, stamps ObservedAt at construction, and exposes
 * derived flags. The shown code only stores and compares values and reads nothing from the game
 * itself.
 */
using System;
using System.Collections.Concurrent;
using HarmonyLib;
using Sons.Multiplayer;

namespace Dortelio.Sons
{
    /// <summary>
    /// The actor list is copied into an array and wrapped read-only, so later edits to the caller's
    /// list do not show in Actors.
    /// </summary>
    public sealed class ActiveNpcSnapshot
    {
        internal ActiveNpcSnapshot(
            System.Collections.Generic.List<ActiveNpcObservation> actors,
            int registeredEntries,
            int inspectedEntries,
            int observedMatches,
            int unreadableEntries)
        {
            Actors = Array.AsReadOnly(actors.ToArray());
            RegisteredEntries = registeredEntries;
            InspectedEntries = inspectedEntries;
            ObservedMatches = observedMatches;
            UnreadableEntries = unreadableEntries;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public System.Collections.Generic.IReadOnlyList<ActiveNpcObservation> Actors { get; }
        public int RegisteredEntries { get; }
        public int InspectedEntries { get; }
        public int ObservedMatches { get; }
        public int UnreadableEntries { get; }
        /// <summary>
        /// True when fewer entries were inspected than were registered, or fewer actors were kept
        /// than matched. Example: 50 registered, 50 inspected, 12 matches and 10 actors is
        /// truncated.
        /// </summary>
        public bool IsTruncated
        {
            get { return this.InspectedEntries < this.RegisteredEntries || this.Actors.Count < this.ObservedMatches; }
        }

        /// <summary>
        /// Complete also requires no unreadable entries, so a full scan with one unreadable entry
        /// is not complete.
        /// </summary>
        public bool IsComplete
        {
            get { return !this.IsTruncated && this.UnreadableEntries == 0; }
        }

        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// Stores population counts exactly as supplied; no count is checked against another.
    /// </summary>
    public sealed class PopulationSnapshot
    {
        internal PopulationSnapshot(
            bool isDedicatedServer,
            ulong serverInfoNetworkId,
            int runtimeMaximumPlayers,
            int replicatedMaximumPlayers,
            int replicatedPlayerCount,
            int clientSlots,
            int clientColorSlots,
            int steamIdSlots,
            int roleSlots)
        {
            this.IsDedicatedServer = isDedicatedServer;
            this.ServerInfoNetworkId = serverInfoNetworkId;
            this.RuntimeMaximumPlayers = runtimeMaximumPlayers;
            this.ReplicatedMaximumPlayers = replicatedMaximumPlayers;
            this.ReplicatedPlayerCount = replicatedPlayerCount;
            this.ClientSlots = clientSlots;
            this.ClientColorSlots = clientColorSlots;
            this.SteamIdSlots = steamIdSlots;
            this.RoleSlots = roleSlots;
            this.ObservedAt = DateTimeOffset.UtcNow;
        }

        public DateTimeOffset ObservedAt { get; }
        public bool IsDedicatedServer { get; }
        public ulong ServerInfoNetworkId { get; }
        public int RuntimeMaximumPlayers { get; }
        public int ReplicatedMaximumPlayers { get; }
        public int ReplicatedPlayerCount { get; }
        public int ClientSlots { get; }
        public int ClientColorSlots { get; }
        public int SteamIdSlots { get; }
        public int RoleSlots { get; }
    }

    public sealed class CombatSettingsSnapshot
    {
        internal CombatSettingsSnapshot(
            int hostPvpDamageRaw,
            bool hostPlayersGodMode,
            int? hostEnemyDamageRaw,
            int? hostEnemyHealthRaw,
            bool hostPlayersTriggerTraps,
            int? replicatedPvpDamageRaw,
            bool? replicatedPlayersImmortal,
            bool? replicatedRealisticPlayerDamage,
            ulong serverInfoNetworkId)
        {
            this.HostPvpDamageRaw = hostPvpDamageRaw;
            this.HostPlayersGodMode = hostPlayersGodMode;
            this.HostEnemyDamageRaw = hostEnemyDamageRaw;
            this.HostEnemyHealthRaw = hostEnemyHealthRaw;
            this.HostPlayersTriggerTraps = hostPlayersTriggerTraps;
            this.ReplicatedPvpDamageRaw = replicatedPvpDamageRaw;
            this.ReplicatedPlayersImmortal = replicatedPlayersImmortal;
            this.ReplicatedRealisticPlayerDamage = replicatedRealisticPlayerDamage;
            // The comparisons are lifted nullable comparisons, so a missing replicated value never
            // matches. Example: both PvP values 1, replicated immortal null, host god mode false
            // gives false.
            this.ReplicatedMatchesHost = replicatedPvpDamageRaw == hostPvpDamageRaw
                && replicatedPlayersImmortal == hostPlayersGodMode;
            this.ServerInfoNetworkId = serverInfoNetworkId;
            this.ObservedAt = DateTimeOffset.UtcNow;
        }

        public int HostPvpDamageRaw { get; }
        /// <summary>
        /// Only raw values 0 through 2 map to a PvpDamageMode; any other value, such as 3 or -1,
        /// gives null while HostPvpDamageRaw keeps the number.
        /// </summary>
        public PvpDamageMode? HostPvpDamage
        {
            get
            {
                return this.HostPvpDamageRaw >= 0 && this.HostPvpDamageRaw <= 2
                    ? (PvpDamageMode)this.HostPvpDamageRaw
                    : (PvpDamageMode?)null;
            }
        }

        public bool HostPlayersGodMode { get; }
        public int? HostEnemyDamageRaw { get; }
        public int? HostEnemyHealthRaw { get; }
        public bool HostPlayersTriggerTraps { get; }
        public int? ReplicatedPvpDamageRaw { get; }
        public bool? ReplicatedPlayersImmortal { get; }
        public bool? ReplicatedRealisticPlayerDamage { get; }
        public bool ReplicatedMatchesHost { get; }
        public ulong ServerInfoNetworkId { get; }
        public DateTimeOffset ObservedAt { get; }
    }
}
