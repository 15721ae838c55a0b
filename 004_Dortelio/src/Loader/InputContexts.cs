/*
 * Canonical context names a keybind can use; matching elsewhere is case-insensitive, and All feeds
 * normalization and the published state.
 */
namespace Dortelio.Loader;

public static class InputContexts
{
    public const string Any = "any";
    public const string Title = "title";
    public const string Loading = "loading";
    public const string GameScene = "game-scene";
    public const string InWorld = "in-world";
    public const string NotInWorld = "not-in-world";

    public static IReadOnlyList<string> All { get; } =
    [
        Any,
        Title,
        Loading,
        GameScene,
        InWorld,
        NotInWorld,
    ];
}
