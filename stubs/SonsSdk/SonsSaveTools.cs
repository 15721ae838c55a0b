// Stand-in for SonsSdk (SonsSdk.SonsSaveTools): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>Mods' custom save data: the saveables by name, saved and loaded through the save driver.</summary>
public static partial class SonsSaveTools
{
    public static readonly Dictionary<string, ICustomRegisteredSerializer> CustomSaveables = new(StringComparer.Ordinal);

    internal static ISdkSaveDriver Driver => RedLoader.FallbackDrivers.Create<ISdkSaveDriver>("SdkSave");

    public static void Init() => Driver.Initialize();

    public static void Register<T>(ICustomSaveable<T> saveable) => Driver.Register(saveable);

    public static void Unregister<T>(ICustomSaveable<T> saveable) => Driver.Unregister(saveable);
}
