namespace Dortelio.Sons;

/// <summary>
/// Same order as the other hook status enums: NotAttempted 0 through Failed 4.
/// </summary>
public enum NamedStateHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

/// <summary>
/// Scene category names. Stable string constants keep those labels easy
/// for other mods to compare.
/// </summary>
public static class SceneKind
{
    /// <summary>
    /// These are const, so their values are compiled into referencing mods. A changed value reaches
    /// a mod only once that mod is rebuilt.
    /// </summary>
    public const string Unknown = "Unknown";
    public const string Title   = "Title";
    public const string Loading = "Loading";
    public const string Game    = "Game";
    public const string Other   = "Other";
}
