// Stand-in for SonsSdk (SonsSdk.Private.AssetLoaders): only the members Dortelio calls.
using RedLoader;

namespace SonsSdk.Private;

public static partial class AssetLoaders
{
    /// <summary>Logs an asset that could not load; loading goes on.</summary>
    public static void ReportAssetError(string message, Exception? exception) =>
        RLog.Error(exception == null ? message : message + " " + exception);
}
