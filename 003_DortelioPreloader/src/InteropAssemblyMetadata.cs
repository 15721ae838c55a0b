namespace Dortelio.Preloader;

/// <summary>
/// Releases the loaded assemblies and the file service their shared resolver reads through.
/// </summary>
internal sealed partial class InteropAssemblyMetadata
{
    public void Dispose()
    {
        assemblies.Clear();
        resolver.ClearCache();
        resolver.FileService.Dispose();
    }
}
