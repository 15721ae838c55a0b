using Dortelio.Loader;
using Dortelio.Sons;
using Sons.Items.Core;

namespace Dortelio.Tests.Items;

/// <summary>
/// The item catalog and item registration services publish what the native item database holds,
/// through the first commit's snapshots: with no database loaded the catalog is unavailable, finds
/// nothing, and registration reports the catalog's state.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class ItemCatalogTests
{
    [Fact]
    public void WithoutAnItemDatabaseTheCatalogIsUnavailableAndRegistrationSaysSo()
    {
        var saved = ItemDatabaseManager._itemsCache;
        ItemDatabaseManager._itemsCache = null!;
        try
        {
            var catalog = ItemCatalog.Refresh();

            Assert.False(catalog.Ready);
            Assert.False(catalog.DatabaseAvailable);
            Assert.Equal("UNAVAILABLE", catalog.Status);
            Assert.Empty(catalog.Items);
            Assert.Same(catalog, ItemCatalog.Catalog);
            Assert.False(ItemCatalog.TryFindItem(42, out _));

            var registration = ItemRegistration.Refresh();
            Assert.False(registration.Ready);
            Assert.False(registration.ItemCatalogReady);
            Assert.Equal("UNAVAILABLE", registration.Status);
            Assert.Equal(catalog.Detail, registration.Detail);
            Assert.False(registration.RuntimeItemRegistrationEnabled);
            Assert.Same(registration, ItemRegistration.State);
        }
        finally
        {
            ItemDatabaseManager._itemsCache = saved;
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-5)]
    public void APrefabLookupNeedsAPositiveBoltPrefabId(int prefabId)
    {
        Assert.False(ItemCatalog.TryReadPrefabItemId(prefabId, out var itemId, out var detail));
        Assert.Equal(0, itemId);
        Assert.Contains("positive", detail);
    }

    [Fact]
    public void APrefabLookupWithoutAnItemDatabaseFindsNothing()
    {
        var saved = ItemDatabaseManager._itemsCache;
        ItemDatabaseManager._itemsCache = null!;
        try
        {
            Assert.False(ItemCatalog.TryReadPrefabItemId(7, out var itemId, out var detail));
            Assert.Equal(0, itemId);
            Assert.Contains("not available", detail);
        }
        finally
        {
            ItemDatabaseManager._itemsCache = saved;
        }
    }

    [Fact]
    public void ARecipeCaptureFailsClosedOnAnUnrecognizedGameBuild()
    {
        // The stand-in game never matches the pinned build, so no native field is read.
        Assert.False(GameBuild.IsRecognized);
        var error = Assert.ThrowsAny<Exception>(() => InventoryCraftRecipe.Capture(null!, 0));
        Assert.Contains("recognized native game build", error.Message);
    }
}
