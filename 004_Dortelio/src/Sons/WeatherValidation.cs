namespace Dortelio.Sons;

/// <summary>
/// Native Sons precipitation selection.
/// </summary>
public enum Precipitation
{
    /// <summary>
    /// None through Heavy are 0 to 3, so integer comparison follows the declared order.
    /// </summary>
    None,
    Light,
    Medium,
    Heavy
}

/// <summary>
/// Native seasons.
/// </summary>
public enum Season
{
    Spring,
    Summer,
    Fall,
    Winter
}
