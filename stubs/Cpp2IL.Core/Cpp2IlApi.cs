// Stand-in for Cpp2IL.Core (Cpp2IL.Core.Cpp2IlApi): only the members Dortelio calls.
using AsmResolver.DotNet;

namespace Cpp2IL.Core;

/// <summary>
/// Makes the dummy assemblies of an IL2CPP game. The stand-in game has no real GameAssembly and
/// metadata to decode: the managed assemblies they were built from lie in the game data folder's
/// Managed directory ({GameDataPath}/Managed, three levels above
/// {GameDataPath}/il2cpp_data/Metadata/global-metadata.dat), and those are read instead.
/// </summary>
public static partial class Cpp2IlApi
{
    private static string? managedDirectory;

    public static Version? UnityVersion { get; private set; }

    /// <summary>Both input files must exist, as for the real binary and metadata.</summary>
    public static void InitializeLibCpp2Il(string assemblyPath, string metadataPath, Version unityVersion, bool allowUserToInputAddresses = false)
    {
        if (!File.Exists(assemblyPath))
            throw new FileNotFoundException("The IL2CPP binary was not found.", assemblyPath);
        if (!File.Exists(metadataPath))
            throw new FileNotFoundException("The IL2CPP metadata was not found.", metadataPath);
        var dataPath = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(metadataPath))))!;
        managedDirectory = Path.Combine(dataPath, "Managed");
        UnityVersion = unityVersion;
    }

    /// <summary>One dummy assembly per managed assembly of the game, in file name order.</summary>
    public static List<AssemblyDefinition> MakeDummyDLLs()
    {
        if (managedDirectory is null)
            throw new InvalidOperationException("LibCpp2Il has not been initialized.");
        if (!Directory.Exists(managedDirectory))
            throw new DirectoryNotFoundException("The game's managed assemblies were not found: " + managedDirectory);
        return Directory.EnumerateFiles(managedDirectory, "*.dll")
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(AssemblyDefinition.FromFile)
            .ToList();
    }

    public static void ResetInternalState()
    {
        managedDirectory = null;
        UnityVersion = null;
    }
}
