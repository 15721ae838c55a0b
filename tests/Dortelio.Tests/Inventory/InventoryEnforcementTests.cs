using System;
using System.Collections.Generic;
using System.Linq;
using Dortelio.Loader;
using Dortelio.Sons;
using HarmonyLib;

namespace Dortelio.Tests.Inventory;

/// <summary>
/// The inventory enforcement, crafting and equipment routes on the stand-in game: the installers
/// the loader runs refuse an unrecognized build and patch nothing, and the craft and equipment
/// frames read back exactly while every page or field outside their rules is refused.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class InventoryEnforcementTests
{
    [Fact]
    public void TheInventoryInstallersRefuseAnUnrecognizedBuildAndPatchNothing()
    {
        Assert.False(GameBuild.IsRecognized);
        // Harmony support reads as safe, so only the build check stands between the installers
        // and the game; they run in the order RuntimeEntryPoint calls them, twice.
        var support = Dortelio.Tests.World.PlacementTests.Safe;
        var warnings = new List<string>();
        for (var pass = 0; pass < 2; pass++)
        {
            PlayerInventoryEnforcement.InstallHarmonyPatches(support, warnings.Add);
            PlayerInventoryEnforcement.InstallHeldOnlyHooks(support, warnings.Add);
            PlayerInventoryEnforcement.InstallPowerPatches(support, warnings.Add);
            PlayerInventoryEnforcement.InstallCraftingPatches(support, warnings.Add);
        }

        // A refusal is a silent capability denial: no warning, no local drop route, no patch.
        Assert.Empty(warnings);
        Assert.False(PlayerInventoryEnforcement.LocalDropReady);
        var owners = Harmony.GetAllPatchedMethods().ToArray()
            .Select(Harmony.GetPatchInfo)
            .Where(info => info != null)
            .SelectMany(info => info!.Owners);
        Assert.DoesNotContain(owners, owner =>
            owner.EndsWith(".sons-player-inventory-authority", StringComparison.Ordinal) ||
            owner.EndsWith(".sons-player-inventory-power", StringComparison.Ordinal) ||
            owner.EndsWith(".sons-player-held-only-authority", StringComparison.Ordinal));
    }

    private static readonly string Baseline = new('A', 64);
    private static readonly string Recipe = new('C', 64);

    private static CraftIngredient[] Selection(int count) =>
        Enumerable.Range(1, count).Select(index => new CraftIngredient((ulong)index * 11, index)).ToArray();

    private static PlayerCraftFrame Page(CraftIngredient[] selection, int offset) => new(
        Guid.NewGuid(), 3, 77, Baseline, 9, 12, selection.Length, PlayerCraftWire.HashSelections(selection),
        PlayerCraftMessage.Request, Offset: offset,
        Rows: selection.Skip(offset).Take(PlayerCraftWire.RowsPerPacket).ToArray(), RecipeFingerprint: Recipe);

    private static byte[] Written(in PlayerCraftFrame frame)
    {
        var bytes = new byte[PlayerCraftWire.Length];
        PlayerCraftWire.Write(in frame, bytes);
        return bytes;
    }

    [Fact]
    public void ACraftRequestPagesItsSelectionAndItsResultCarriesOnlyATransactionRange()
    {
        var selection = Selection(20);
        var last = Page(selection, 14);
        Assert.True(PlayerCraftWire.TryRead(Written(last), out var read));
        Assert.True(read.SameRequest(last));
        Assert.Equal((14, 20), (read.Offset, read.SelectionCount));
        Assert.Equal(selection[14..], read.Rows);

        var applied = last with { Kind = PlayerCraftMessage.Applied, Offset = 0, Rows = null, FirstTransaction = 2, LastTransaction = 385 };
        Assert.True(PlayerCraftWire.TryRead(Written(applied), out var result));
        Assert.Equal(applied, result);
        Assert.True(result.SameRequest(last));

        // Pages off the seven-row grid, short pages, results with rows or a range of 384 or more,
        // a rejection naming a range, an empty row and an out-of-range recipe are all refused.
        var first = Page(selection, 0);
        foreach (var frame in new[]
                 {
                     first with { Offset = 6 },
                     first with { Rows = selection[..6] },
                     Page(selection, 21),
                     first with { FirstTransaction = 2, LastTransaction = 2 },
                     applied with { Rows = selection[..1] },
                     applied with { FirstTransaction = 1 },
                     applied with { LastTransaction = 386 },
                     applied with { Kind = PlayerCraftMessage.Rejected },
                     first with { Rows = [new CraftIngredient(0, 1), .. selection[1..7]] },
                     first with { RecipeIndex = 4096 },
                     first with { Request = 0 },
                 })
            Assert.False(PlayerCraftWire.TryRead(Written(frame), out _));

        var good = Written(first);
        var version = (byte[])good.Clone(); version[4] = 2;
        var kind = (byte[])good.Clone(); kind[5] = 8;
        var tail = (byte[])good.Clone(); tail[PlayerCraftWire.Length - 1] = 1;
        var count = (byte[])good.Clone(); count[84] = 1; count[85] = 1;
        foreach (var bytes in new[] { version, kind, tail, count, good[..^1] })
            Assert.False(PlayerCraftWire.TryRead(bytes, out _));
    }

    private static byte[] Written(in PlayerEquipmentFrame frame)
    {
        var bytes = new byte[PlayerEquipmentWire.Length];
        PlayerEquipmentWire.Write(in frame, bytes);
        return bytes;
    }

    [Fact]
    public void AnEquipmentChangeReadsBackAndOutOfRangeOrTamperedFramesAreRefused()
    {
        var move = new PlayerEquipmentFrame(Guid.NewGuid(), 3, 77, 5,
            new PlayerEquipmentChange(PlayerEquipmentKind.SlotTransferred, 42, 0, 5), PlayerEquipmentReceipt.Applied);
        var good = Written(move);
        Assert.True(PlayerEquipmentWire.TryRead(good, out var read));
        Assert.Equal(move, read);

        // Slots outside 0..5 (a negative one included), a move onto itself, a flagged move, an
        // armour slot of 12, a race past 7, an unknown kind and a zero sequence are refused.
        foreach (var frame in new[]
                 {
                     move with { Change = move.Change with { ToSlot = 6 } },
                     move with { Change = move.Change with { FromSlot = -1 } },
                     move with { Change = move.Change with { ToSlot = 0 } },
                     move with { Change = move.Change with { Flag = true } },
                     move with { Change = new(PlayerEquipmentKind.ArmourEquipped, 42, 0, 12) },
                     move with { Change = new(PlayerEquipmentKind.RaceChanged, 8) },
                     move with { Change = new((PlayerEquipmentKind)11, 42) },
                     move with { Sequence = 0 },
                 })
            Assert.False(PlayerEquipmentWire.TryRead(Written(frame), out _));

        var receipt = (byte[])good.Clone(); receipt[5] = 6;
        var flag = (byte[])good.Clone(); flag[7] = 2;
        var reserved = (byte[])good.Clone(); reserved[59] = 1;
        var version = (byte[])good.Clone(); version[4] = 2;
        foreach (var bytes in new[] { receipt, flag, reserved, version, good[..^1] })
            Assert.False(PlayerEquipmentWire.TryRead(bytes, out _));
    }

    [Fact]
    public void APlainPickupWithoutADestroyTargetIsRefusedForWorldAuthority()
    {
        // Components made here get a pointer of their own, as objects of a live game do.
        static T Native<T>(T value) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.DerivedConstructorBody(value);
            return value;
        }
        var pickup = Native(new UnityEngine.GameObject("stick").AddComponent<global::Sons.Gameplay.PickUp>());
        pickup._itemId = 392;
        pickup._amount = Native(new global::Sons.Gameplay.PickUp.AmountRange { _min = 1, _max = 1 });
        var pools = PathologicalGames.PoolManager.Pools;
        PathologicalGames.PoolManager.Pools = new();
        PathologicalGames.PoolManager.Pools.Add("PickUps",
            Native(new UnityEngine.GameObject("pool").AddComponent<PathologicalGames.SpawnPool>()));
        try
        {
            Assert.False(InventoryStorage.TryDescribeVariantPickup(pickup, false, out _, out _));
        }
        finally { PathologicalGames.PoolManager.Pools = pools; }
    }
}
