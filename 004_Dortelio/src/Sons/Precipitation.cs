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
    Heavy,
    // ServerWeather names the same four native selections by weather.
    Clear = None,
    Rain = Light,
    Storm = Medium,
    Snow = Heavy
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
