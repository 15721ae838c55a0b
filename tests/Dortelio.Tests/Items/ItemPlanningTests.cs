using Dortelio.Sons;
using Dortelio.Tests.Bootstrap;
using Sons.Items.Core;
using System.Runtime.InteropServices;

namespace Dortelio.Tests.Items;

/// <summary>
/// Item registration planning: a mod plans a CustomItemDefinition through ItemRegistration, which
/// accepts or refuses it against the item catalog and the published limits and publishes the plan
/// counts and the last plan. Nothing is registered.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class ItemPlanningTests
{
    [Fact]
    public void AModLoadedFromTheStartPlansAGoodAndARefusedItemAndReadsTheCountsBack()
    {
        // The game starts with the fixture mod, which writes items.log.
        using var run = new GameRun(interop: true).WithFixtures().Start();

        Assert.Equal(0, run.ExitCode);
        // The stand-in game loads no item database, so the good plan waits on the catalog.
        Assert.Equal("good: True DEFERRED item-catalog-not-ready\n" +
            "refused: False CHECK item-key-too-long\n" +
            "counts: 2 1 1\n" +
            "last: CustomItem CHECK item-key-too-long fixture.good 990002 116\n",
            File.ReadAllText(Path.Combine(run.ModFolder, "items.log")));
    }

    /// <summary>
    /// Keys of 97 and names of 129 characters are refused, while 3 and 4 pass; item 7 collides, and
    /// base 8 is unknown, because the catalog holds only item 7.
    /// </summary>
    [Theory]
    [InlineData(ItemRegistrationKind.CustomItem, "", 990010, 3, 4, 0, "", "missing-mod-id")]
    [InlineData(ItemRegistrationKind.CustomItem, "mod", 0, 3, 4, 0, "", "invalid-item-id")]
    [InlineData(ItemRegistrationKind.CustomItem, "mod", 990010, 0, 4, 0, "", "missing-item-key")]
    [InlineData(ItemRegistrationKind.CustomItem, "mod", 990010, 97, 4, 0, "", "item-key-too-long")]
    [InlineData(ItemRegistrationKind.CustomItem, "mod", 990010, 3, 129, 0, "", "display-name-too-long")]
    [InlineData(ItemRegistrationKind.CustomItem, "mod", 990010, 3, 4, 0, "bundle", "unsupported-asset-reference-kind")]
    [InlineData(ItemRegistrationKind.BaseItemClone, "mod", 990010, 3, 4, 0, "", "missing-base-item")]
    [InlineData(ItemRegistrationKind.BaseItemClone, "mod", 990010, 3, 4, 8, "", "unknown-base-item")]
    [InlineData(ItemRegistrationKind.CustomItem, "mod", 7, 3, 4, 0, "", "catalog-collision")]
    public void ADefinitionOutsideTheCatalogOrTheLimitsIsRefusedWithItsReason(ItemRegistrationKind kind, string modId,
        int itemId, int keyLength, int nameLength, int baseItemId, string assetKind, string reason)
    {
        WithCatalogItem(() =>
        {
            var plan = ItemRegistration.Plan(new CustomItemDefinition(kind, modId, itemId, new string('k', keyLength),
                new string('n', nameLength), "", baseItemId, false, false, assetKind, "", []));

            Assert.False(plan.Accepted);
            Assert.Equal("CHECK", plan.Status);
            Assert.Equal(reason, plan.ReasonCode);
            // A refused plan still updates the published LastPlanReason.
            Assert.Equal(reason, ItemRegistration.State.LastPlanReason);
        });
    }

    [Fact]
    public void ACloneOfACatalogItemIsValidatedButNotRegistered()
    {
        WithCatalogItem(() =>
        {
            int before = ItemRegistration.State.AcceptedPlanCount;
            var plan = ItemRegistration.Plan(new CustomItemDefinition(ItemRegistrationKind.BaseItemClone, "Mod",
                990011, " mod.stick ", "Mod Stick", "", 7, true, false, "", "", []));

            Assert.True(plan.Accepted);
            Assert.Equal("VALIDATED", plan.Status);
            Assert.Equal("Stick", plan.BaseItemDisplayName);
            Assert.Equal("mod.stick", plan.ItemKey);
            // The plan is validated but not registered: nothing is registered and the catalog
            // never learns item 990011.
            Assert.False(plan.CanRegisterNow);
            var state = ItemRegistration.State;
            Assert.Equal(before + 1, state.AcceptedPlanCount);
            Assert.Equal(("BaseItemClone", 990011, 7), (state.LastPlanKind, state.LastPlanItemId, state.LastPlanBaseItemId));
            Assert.Empty(state.RegisteredDefinitions);
            Assert.False(ItemCatalog.TryFindItem(990011, out _));
        });
    }

    /// <summary>Runs the body with a ready catalog holding item 7, "Stick".</summary>
    private static void WithCatalogItem(Action body)
    {
        var saved = ItemDatabaseManager._itemsCache;
        // The stand-in's plain constructor leaves no pointer, so the item gets one as the engine
        // stand-in gives its objects (a weak handle).
        var handle = GCHandle.Alloc(null, GCHandleType.Weak);
        var item = new ItemData(GCHandle.ToIntPtr(handle));
        handle.Target = item;
        item._id = 7;
        item._name = "Stick";
        ItemDatabaseManager._itemsCache = new Il2CppSystem.Collections.Generic.Dictionary<int, ItemData>();
        ItemDatabaseManager._itemsCache.Add(7, item);
        try
        {
            Assert.True(ItemCatalog.Refresh().Ready);
            ItemRegistration.Refresh();
            body();
        }
        finally
        {
            // The cache is restored and both services refreshed before the handle is freed, so the
            // published Catalog and State no longer hold item 7.
            ItemDatabaseManager._itemsCache = saved;
            ItemCatalog.Refresh();
            ItemRegistration.Refresh();
            handle.Free();
        }
    }
}
