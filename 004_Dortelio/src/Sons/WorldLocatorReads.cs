/*
 * Looks up one world locator by Guid and reports its state from three places: the live registered
 * locator, the recorded state table and the table of states not yet applied. TryRead uses the same
 * owner-thread check and one-time failure log as the environment reads, with its own fields.
 * Before lookup the Guid is canonicalised by CreateLookupId, which zeroes its last four bytes, and
 * that canonical id serves as the key and is returned in the snapshot. Initialize must run on the
 * reading thread before any call can succeed.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Threading;
using Il2CppSystem.Collections.Generic;
using Sons.TerrainDetail;

namespace Dortelio.Sons;

public static class WorldLocatorReads
{
    private static int _ownerThreadId;
    private static int _reportedFailure;

    internal static void Initialize()
    {
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    public static bool TryRead(
        Guid locatorId,
        out WorldLocatorSnapshot? snapshot,
        out WorldLocatorReadStatus status)
    {
        // The internal overload also returns the game-side lookup id, which this public entry
        // point discards.
        return TryRead(locatorId, out snapshot, out status, out _);
    }

    internal static bool TryRead(
        Guid locatorId,
        out WorldLocatorSnapshot? snapshot,
        out WorldLocatorReadStatus status,
        out WorldLocatorId? lookupId)
    {
        snapshot = null;
        lookupId = null;
        status = CheckThread();
        if (status != WorldLocatorReadStatus.Success)
        {
            return false;
        }

        try
        {
            if (!WorldObjectLocatorManager.TryGetInstance(out var manager) ||
                manager is null || manager.WasCollected || !manager || !manager.isActiveAndEnabled)
            {
                status = WorldLocatorReadStatus.ManagerUnavailable;
                return false;
            }

            // The static holder registry and the manager's save data must both be live before any
            // lookup; each missing layer has its own status.
            var holders = WorldObjectLocatorManager._locatorHolders;
            if (holders is null || holders.WasCollected)
            {
                status = WorldLocatorReadStatus.RegistryUnavailable;
                return false;
            }

            var saveData = manager._saveData;
            if (saveData is null || saveData.WasCollected)
            {
                status = WorldLocatorReadStatus.StateDataUnavailable;
                return false;
            }

            // Both state dictionaries are fetched and checked up front, so the read fails with
            // StateDataUnavailable even when the locator has no entry in either.
            var states = saveData.GetStates();
            var unapplied = saveData.GetUnappliedStates();
            if (states is null || states.WasCollected || unapplied is null || unapplied.WasCollected)
            {
                status = WorldLocatorReadStatus.StateDataUnavailable;
                return false;
            }

            var canonicalLookup = CreateLookupId(locatorId, out var canonicalId);
            int? registeredState = null;
            Vector3? registeredPosition = null;
            // An unregistered locator is not an error: its state and position stay null and the
            // read can still succeed. A holder that is found but broken, or whose locator reports
            // a different id from the canonical key, fails the whole read with LocatorUnavailable.
            if (manager.TryGetHolder(canonicalLookup, out var holder))
            {
                if (holder is null || holder.WasCollected || !holder)
                {
                    status = WorldLocatorReadStatus.LocatorUnavailable;
                    return false;
                }

                var locator = holder.GetLocator();
                if (locator is null || locator.WasCollected)
                {
                    status = WorldLocatorReadStatus.LocatorUnavailable;
                    return false;
                }

                var identity = locator.UniqueId;
                if (identity is null || identity.WasCollected || !identity.Equals(canonicalLookup))
                {
                    status = WorldLocatorReadStatus.LocatorUnavailable;
                    return false;
                }

                var position = locator.Position;
                // The game's vector is copied into a System.Numerics Vector3 value.
                registeredPosition = new Vector3(position.x, position.y, position.z);
                registeredState = (int)locator.GetState();
            }

            // Each table is looked up independently and a missing key gives null, so a locator can
            // have a recorded state, an unapplied state, both or neither.
            int? recordedState = states.TryGetValue(canonicalLookup, out var recorded)
                ? (int)recorded
                : null;
            int? unappliedState = unapplied.TryGetValue(canonicalLookup, out var recordedUnapplied)
                ? (int)recordedUnapplied
                : null;

            snapshot = new WorldLocatorSnapshot(
                canonicalId,
                registeredState,
                registeredPosition,
                recordedState,
                unappliedState);
            // lookupId is assigned only here, so every failure path leaves it null.
            lookupId = canonicalLookup;
            return true;
        }
        catch (Exception error)
        {
            status = WorldLocatorReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    internal static WorldLocatorId CreateLookupId(Guid value, out Guid canonicalId)
    {
        // The Guid is written in its standard byte layout, then bytes 12 to 15 are zeroed and read
        // back, so two Guids that differ only in those four bytes give the same canonical id.
        Span<byte> canonical = stackalloc byte[16];
        value.TryWriteBytes(canonical);
        Span<byte> trailingPadding = canonical[12..];
        trailingPadding.Clear();
        canonicalId = new Guid(canonical);

        // The game-side Guid is built from bytes 0 to 11: four bytes for _a, two each for _b and
        // _c, and one each for _d to _g; fields after _g are not set and keep their default.
        return new WorldLocatorId(new Il2CppSystem.Guid
        {
            _a = BinaryPrimitives.ReadInt32LittleEndian(canonical),
            _b = BinaryPrimitives.ReadInt16LittleEndian(canonical[4..]),
            _c = BinaryPrimitives.ReadInt16LittleEndian(canonical[6..]),
            _d = canonical[8],
            _e = canonical[9],
            _f = canonical[10],
            _g = canonical[11]
        });
    }

    private static WorldLocatorReadStatus CheckThread()
    {
        // Same publication and zero-means-uninitialised rule as in EnvironmentReads, with a
        // separate owner field.
        var ownerThreadId = Volatile.Read(ref _ownerThreadId);
        if (ownerThreadId == 0)
        {
            return WorldLocatorReadStatus.Unavailable;
        }

        return Environment.CurrentManagedThreadId == ownerThreadId
            ? WorldLocatorReadStatus.Success
            : WorldLocatorReadStatus.WrongThread;
    }

    private static void ReportFailure(Exception error)
    {
        // Only the first failure in this class is logged; the flag is separate from the one in
        // EnvironmentReads, so each class logs once.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            Loader.RuntimeEntryPoint.LogSource?.LogWarning(
                "World-locator read failed (" +
                error.GetType().FullName +
                "). Further locator read failures will not be logged.");
        }
        catch (Exception)
        {
            // Diagnostics must never disturb locator reads.
        }
    }
}

public sealed class WorldLocatorSnapshot
{
    internal WorldLocatorSnapshot(
        Guid locatorId,
        int? registeredState,
        Vector3? registeredPosition,
        int? recordedState,
        int? unappliedState)
    {
        LocatorId = locatorId;
        RegisteredState = registeredState;
        RegisteredPosition = registeredPosition;
        RecordedState = recordedState;
        UnappliedState = unappliedState;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public Guid LocatorId { get; }
    public int? RegisteredState { get; }
    public WorldLocatorState? KnownRegisteredState => KnownState(RegisteredState);
    public Vector3? RegisteredPosition { get; }
    public int? RecordedState { get; }
    public WorldLocatorState? KnownRecordedState => KnownState(RecordedState);
    public int? UnappliedState { get; }
    public WorldLocatorState? KnownUnappliedState => KnownState(UnappliedState);
    /// <summary>
    /// False when the locator is neither registered nor present in either state table, which a
    /// successful read can still return.
    /// </summary>
    public bool HasAnyObservation => RegisteredState is not null ||
                                     RecordedState is not null ||
                                     UnappliedState is not null;
    public DateTimeOffset ObservedAt { get; }

    private static WorldLocatorState? KnownState(int? value)
    {
        // Values -1 through 4 map to WorldLocatorState; anything outside that range, such as 5,
        // gives null while the raw int stays available.
        return value is >= -1 and <= 4 ? (WorldLocatorState)value.Value : null;
    }
}
