using System;

namespace Dortelio.Loader;

/// <summary>
/// The loader types the inventory scanner writes: "openacai-mod", "openacai-library",
/// "redloader-mod", "redloader-library" and "bepinex-plugin".
/// </summary>
public static class ModLoaderTypes
{
    public const string OpenAcaiMod = "openacai-mod";
    public const string OpenAcaiLibrary = "openacai-library";
    public const string RedLoaderMod = "redloader-mod";
    public const string RedLoaderLibrary = "redloader-library";
    public const string BepInExPlugin = "bepinex-plugin";

    /// <summary>
    /// Prefix checks ignore case, and a null type is false. A type outside the three families is
    /// false for all three checks.
    /// </summary>
    public static bool IsOpenAcai(string loaderType) =>
        loaderType != null && loaderType.StartsWith("openacai-", StringComparison.OrdinalIgnoreCase);

    public static bool IsLegacyRedLoader(string loaderType) =>
        loaderType != null && loaderType.StartsWith("redloader-", StringComparison.OrdinalIgnoreCase);

    public static bool IsLegacyBepInEx(string loaderType) =>
        loaderType != null && loaderType.StartsWith("bepinex-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This check ignores the family, so "redloader-library" is both IsLegacyRedLoader and
    /// IsLibrary.
    /// </summary>
    public static bool IsLibrary(string loaderType) =>
        loaderType != null && loaderType.EndsWith("-library", StringComparison.OrdinalIgnoreCase);
}
