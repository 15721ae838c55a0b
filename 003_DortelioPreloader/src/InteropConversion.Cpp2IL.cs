using AsmResolver.DotNet;
using BepInEx.Unity.Common;
using Cpp2IL.Core;

namespace Dortelio.Preloader;

internal static partial class InteropConversion
{
    /// <summary>
    /// Runs Cpp2IL over the game binary and its metadata. Cpp2IL keeps the loaded game in static
    /// state, which is reset afterwards on every path.
    /// </summary>
    internal static List<AssemblyDefinition> BuildDummyAssemblies(string gameAssemblyPath, string metadataPath, UnityVersion unityVersion)
    {
        try
        {
            Cpp2IlApi.InitializeLibCpp2Il(gameAssemblyPath, metadataPath,
                new Version(unityVersion.Major, unityVersion.Minor, unityVersion.Build));
            return Cpp2IlApi.MakeDummyDLLs();
        }
        finally
        {
            Cpp2IlApi.ResetInternalState();
        }
    }
}
