// Stand-in for BepInEx.Core (BepInEx.MetadataHelper): only the members Dortelio calls.
namespace BepInEx;

/// <summary>Reads the contract attributes of a plugin type or instance.</summary>
public static partial class MetadataHelper
{
    public static BepInPlugin? GetMetadata(Type pluginType) =>
        pluginType.GetCustomAttributes(typeof(BepInPlugin), false).OfType<BepInPlugin>().FirstOrDefault();

    public static BepInPlugin? GetMetadata(object plugin) => GetMetadata(plugin.GetType());

    public static T[] GetAttributes<T>(Type pluginType) where T : Attribute =>
        pluginType.GetCustomAttributes(typeof(T), true).OfType<T>().ToArray();

    public static IEnumerable<T> GetAttributes<T>(object plugin) where T : Attribute => GetAttributes<T>(plugin.GetType());

    public static IEnumerable<BepInDependency> GetDependencies(Type plugin) =>
        plugin.GetCustomAttributes(typeof(BepInDependency), true).OfType<BepInDependency>();
}
