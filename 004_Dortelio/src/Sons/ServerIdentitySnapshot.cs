/*
 * Immutable snapshots of a server session's player identity and of its connection statistics, each
 * stamped with the UTC time it was built.
 */
using System;

namespace Dortelio.Sons;

/// <summary>
/// RegisteredSteamId and StoredRole are nullable, so an absent value stays distinct from zero or a
/// default role. ObservedAt is set in the constructor, not passed in.
/// </summary>
public sealed class ServerIdentitySnapshot
{
    internal ServerIdentitySnapshot(ServerSession session, ulong gameSteamId, IdentitySource identitySource,
        ulong? registeredSteamId, RoleDataStatus roleStatus, GameRole? storedRole, string displayName)
    {
        Session = session;
        GameSteamId = gameSteamId;
        IdentitySource = identitySource;
        RegisteredSteamId = registeredSteamId;
        RoleStatus = roleStatus;
        StoredRole = storedRole;
        DisplayName = displayName;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ServerSession Session { get; }

    public ulong GameSteamId { get; }

    public IdentitySource IdentitySource { get; }

    public ulong? RegisteredSteamId { get; }

    public RoleDataStatus RoleStatus { get; }

    public GameRole? StoredRole { get; }

    public string DisplayName { get; }

    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Holds two times: ObservedTimestamp as the caller supplies it, and ObservedAt taken when the
/// object is constructed; the two are independent.
/// </summary>
public sealed class ConnectionSnapshot
{
    internal ConnectionSnapshot(ServerSession session, float networkRoundTripSeconds,
        float aliasedRoundTripSeconds, int bitsPerSecondIn, int bitsPerSecondOut, int remoteFrameLatest,
        int remoteFrameEstimated, int remoteFrameDrift, int packetsReceived, int localFrame,
        long observedTimestamp)
    {
        Session = session;
        NetworkRoundTripSeconds = networkRoundTripSeconds;
        AliasedRoundTripSeconds = aliasedRoundTripSeconds;
        BitsPerSecondIn = bitsPerSecondIn;
        BitsPerSecondOut = bitsPerSecondOut;
        RemoteFrameLatest = remoteFrameLatest;
        RemoteFrameEstimated = remoteFrameEstimated;
        RemoteFrameDrift = remoteFrameDrift;
        PacketsReceived = packetsReceived;
        LocalFrame = localFrame;
        ObservedTimestamp = observedTimestamp;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ServerSession Session { get; }

    public float NetworkRoundTripSeconds { get; }

    public float AliasedRoundTripSeconds { get; }

    public int BitsPerSecondIn { get; }

    public int BitsPerSecondOut { get; }

    public int RemoteFrameLatest { get; }

    public int RemoteFrameEstimated { get; }

    public int RemoteFrameDrift { get; }

    public int PacketsReceived { get; }

    public int LocalFrame { get; }

    /// <summary>
    /// Stored exactly as passed; the caller decides its unit and clock.
    /// </summary>
    public long ObservedTimestamp { get; }

    public DateTimeOffset ObservedAt { get; }
}
