using Dortelio.Sons;
using Sons.TerrainDetail;
using UnityEngine;

namespace Dortelio.Tests.World;

/// <summary>
/// A world locator is read by its Guid through the first commit's WorldLocatorReads: the registered
/// locator's state and position from the manager's holders, and the recorded and unapplied states from
/// the save tables, all under the canonical 12-byte id. Reads are confined to the thread that initialised
/// them, so every read here runs on the test process's game thread.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class WorldLocatorReadsTests
{
    /// <summary>
    /// The last four bytes are nonzero, so the tests can see them dropped from the lookup id.
    /// </summary>
    private static readonly Guid Tree = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");

    [Fact]
    public void ARegisteredLocatorReadsItsStatesAndPositionUnderTheCanonicalId()
    {
        // Setup and reads run on the game thread, because reads are confined to the thread that
        // initialised them. Only plain results leave it.
        var (snapshot, status, manager) = GameThread.Run(() =>
        {
            var manager = Manager(out var saveData);
            // Tables and holders are keyed by the canonical 12-byte id CreateLookupId makes, not
            // by the caller's Guid.
            var id = WorldLocatorReads.CreateLookupId(Tree, out _);
            // The holder, the recorded table and the unapplied table get three different states,
            // so each snapshot field can be traced to its own source.
            Register(manager, id, Game(WorldLocatorState.Damaged), new UnityEngine.Vector3(1f, 2f, 3f));
            saveData._states[id] = Game(WorldLocatorState.Destroyed);
            saveData._unappliedStates[id] = Game(WorldLocatorState.Burning);
            WorldLocatorReads.TryRead(Tree, out var snapshot, out var status);
            return (snapshot, status, manager);
        });

        Assert.Equal(WorldLocatorReadStatus.Success, status);
        Assert.NotNull(snapshot);
        // Bytes 12 to 15 of the caller's id are not part of a locator id.
        Assert.Equal(Guid.Parse("00112233-4455-6677-8899-aabb00000000"), snapshot!.LocatorId);
        Assert.Equal(WorldLocatorState.Damaged, snapshot.KnownRegisteredState);
        Assert.Equal(new System.Numerics.Vector3(1f, 2f, 3f), snapshot.RegisteredPosition);
        Assert.Equal(WorldLocatorState.Destroyed, snapshot.KnownRecordedState);
        Assert.Equal(WorldLocatorState.Burning, snapshot.KnownUnappliedState);
        Assert.True(snapshot.HasAnyObservation);
        UnityEngine.Object.Destroy(manager.gameObject);
    }

    [Fact]
    public void IdsThatDifferOnlyInTheirLastFourBytesReadTheSameLocator()
    {
        var (first, second) = GameThread.Run(() =>
        {
            var manager = Manager(out var saveData);
            saveData._states[WorldLocatorReads.CreateLookupId(Tree, out _)] = Game(WorldLocatorState.Cleared);
            WorldLocatorReads.TryRead(Tree, out var first, out _);
            // This id shares Tree's first twelve bytes and differs only in the last four, so it
            // must find the same Cleared entry.
            WorldLocatorReads.TryRead(Guid.Parse("00112233-4455-6677-8899-aabb12345678"), out var second, out _);
            UnityEngine.Object.Destroy(manager.gameObject);
            return (first, second);
        });

        Assert.Equal(first!.LocatorId, second!.LocatorId);
        Assert.Equal(WorldLocatorState.Cleared, first.KnownRecordedState);
        Assert.Equal(WorldLocatorState.Cleared, second.KnownRecordedState);
    }

    [Fact]
    public void AnUnknownLocatorIsASuccessfulReadThatObservesNothing()
    {
        var (snapshot, status) = GameThread.Run(() =>
        {
            var manager = Manager(out _);
            // A fresh Guid is in no table, and the read still succeeds with nothing observed.
            WorldLocatorReads.TryRead(Guid.NewGuid(), out var snapshot, out var status);
            UnityEngine.Object.Destroy(manager.gameObject);
            return (snapshot, status);
        });

        Assert.Equal(WorldLocatorReadStatus.Success, status);
        Assert.False(snapshot!.HasAnyObservation);
        Assert.Null(snapshot.RegisteredPosition);
    }

    [Fact]
    public void AHolderWhoseLocatorReportsAnotherIdIsUnavailable()
    {
        var (snapshot, status) = GameThread.Run(() =>
        {
            var manager = Manager(out _);
            var id = WorldLocatorReads.CreateLookupId(Tree, out _);
            var other = WorldLocatorReads.CreateLookupId(Guid.NewGuid(), out _);
            // The holder is filed under Tree's id, but its locator now reports another id. That
            // mismatch alone makes the read LocatorUnavailable with no snapshot.
            Register(manager, id, Game(WorldLocatorState.Default), default).GetLocator().UniqueId = other;
            WorldLocatorReads.TryRead(Tree, out var snapshot, out var status);
            UnityEngine.Object.Destroy(manager.gameObject);
            return (snapshot, status);
        });

        Assert.Equal(WorldLocatorReadStatus.LocatorUnavailable, status);
        Assert.Null(snapshot);
    }

    [Fact]
    public void MissingManagerOrSaveTablesAreReportedBeforeAnyLookup()
    {
        var (noManager, noTables) = GameThread.Run(() =>
        {
            // With no current instance, the manager check fails before any table is looked at;
            // Manager sets a new instance afterwards.
            WorldObjectLocatorManager._instance = null;
            WorldLocatorReads.TryRead(Tree, out _, out var noManager);
            var manager = Manager(out var saveData);
            // Only the unapplied table is missing, and that alone is reported as
            // StateDataUnavailable.
            saveData._unappliedStates = null;
            WorldLocatorReads.TryRead(Tree, out _, out var noTables);
            UnityEngine.Object.Destroy(manager.gameObject);
            return (noManager, noTables);
        });

        Assert.Equal(WorldLocatorReadStatus.ManagerUnavailable, noManager);
        Assert.Equal(WorldLocatorReadStatus.StateDataUnavailable, noTables);
    }

    [Fact]
    public void ReadsOffTheOwnerThreadAreRefused()
    {
        // The game thread has run before this read, and the read comes from the test thread, which
        // is not the owner.
        GameThread.Run(() => 0);

        Assert.False(WorldLocatorReads.TryRead(Tree, out var snapshot, out var status));
        Assert.Equal(WorldLocatorReadStatus.WrongThread, status);
        Assert.Null(snapshot);
    }

    /// <summary>The game's locator state with the same value as the snapshot's.</summary>
    private static WorldObjectState Game(WorldLocatorState state) => (WorldObjectState)(int)state;

    /// <summary>
    /// Installs a fresh manager with empty save tables and an empty holder registry as the current
    /// instance, replacing whatever an earlier test left.
    /// </summary>
    private static WorldObjectLocatorManager Manager(out WorldObjectLocatorSaveData saveData)
    {
        var manager = new GameObject("World locators").AddComponent<WorldObjectLocatorManager>();
        saveData = new WorldObjectLocatorSaveData
        {
            _states = new Il2CppSystem.Collections.Generic.Dictionary<WorldLocatorId, WorldObjectState>(),
            _unappliedStates = new Il2CppSystem.Collections.Generic.Dictionary<WorldLocatorId, WorldObjectState>()
        };
        manager._saveData = saveData;
        WorldObjectLocatorManager._instance = manager;
        // The holder registry is static, so replacing it here drops holders registered by earlier
        // tests.
        WorldObjectLocatorManager._locatorHolders = new Il2CppSystem.Collections.Generic.Dictionary<WorldLocatorId, WorldObjectLocatorHolder>();
        return manager;
    }

    private static WorldObjectLocatorHolder Register(WorldObjectLocatorManager manager, WorldLocatorId id,
        WorldObjectState state, UnityEngine.Vector3 position)
    {
        var holder = manager.gameObject.AddComponent<WorldObjectLocatorHolder>();
        // The locator carries the same id it is filed under, unless a test overwrites UniqueId
        // afterwards.
        holder._locator = new WorldObjectLocator { UniqueId = id, Position = position, _state = state };
        WorldObjectLocatorManager._locatorHolders[id] = holder;
        return holder;
    }
}
