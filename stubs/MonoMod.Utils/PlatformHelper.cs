// Stand-in for MonoMod.Utils (MonoMod.Utils.PlatformHelper): only the members Dortelio calls.
namespace MonoMod.Utils;

public static partial class PlatformHelper
{
    /// <summary>The file extension of native libraries here, without the dot.</summary>
    public static string LibrarySuffix =>
        OperatingSystem.IsWindows() ? "dll" : OperatingSystem.IsMacOS() ? "dylib" : "so";
}
