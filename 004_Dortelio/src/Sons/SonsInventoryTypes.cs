using Bolt;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>
/// Registers the Sons Inventory status page with the in-game menu. Content comes from
/// Inventory.CreateContent, which may reuse or refresh the published snapshot.
/// </summary>
internal sealed class Provider : IMenuContentProvider
{
    public string Id => "solmerel.menu.sons.inventory";

    public string DisplayName => "Sons Inventory";

    public string Kind => "status";

    public int Priority => 721;

    public string Source => "Dortelio Loader";

    public string Description => "Show read-only Sons inventory readiness exposed by Dortelio.";

    public bool RequiresAuthorization => false;

    public bool Enabled => true;

    public MenuContentSnapshot CreateContent()
    {
        return Inventory.CreateContent();
    }
}

/// <summary>
/// Local inventory and world identity captured before an inventory mutation.
/// </summary>
/// <param name="Load">Save lifecycle counter captured immediately before mutation.</param>
/// <param name="Networked">Whether a multiplayer session was running during capture.</param>
/// <param name="Player">Local Bolt player entity observed as attached and owned during capture; null offline.</param>
internal readonly record struct InventoryMutationContext(
    int Load,
    bool Networked,
    BoltEntity? Player);
