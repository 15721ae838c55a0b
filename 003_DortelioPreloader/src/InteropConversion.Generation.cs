/*
 * Turns the game's native binary and metadata into interop assemblies. The static constructor
 * registers the x86 instruction sets and built-in binary support before any member runs. Generate
 * adds the base library DLLs to the runtime's trusted assembly list and builds dummy assemblies
 * with Cpp2IL. It can optionally write those assemblies to disk, then passes them with the
 * settings to InteropAssemblyGeneration.Run. Cleanup runs a cleanup action and keeps only the
 * first failure it sees.
 */
using System.Runtime.ExceptionServices;
using Cpp2IL.Core;
using Cpp2IL.Core.Api;
using Cpp2IL.Core.InstructionSets;
using BepInEx.Unity.Common;
using LibCpp2IL;

namespace Dortelio.Preloader;

internal static partial class InteropConversion
{
    /// <summary>
    /// Runs once, before the first access to any member of the class, so registration happens
    /// before Generate needs it.
    /// </summary>
    static InteropConversion()
    {
        RegisterX86IfAbsent(DefaultInstructionSets.X86_32);
        RegisterX86IfAbsent(DefaultInstructionSets.X86_64);
        LibCpp2IlBinaryRegistry.RegisterBuiltInBinarySupport();
    }

    /// <summary>
    /// Empty on purpose: calling it is enough to force the static constructor to run at a chosen
    /// point.
    /// </summary>
    internal static void Initialize()
    {
    }

    internal static void Generate(InteropSettings settings, string outputDirectory, string inputHash)
    {
        AddPlatformAssemblies(settings.BaseLibraryDirectory);
        // A null or empty result stops generation here, before any output directory is touched.
        var dummy = BuildDummyAssemblies(settings.GameAssemblyPath, settings.MetadataPath, UnityInfo.Version);
        if (dummy == null || dummy.Count == 0)
            throw new InvalidDataException("Cpp2IL produced no source assemblies.");

        if (settings.DumpDummyAssemblies)
        {
            // Dumped assemblies go to a fixed "dummy" folder under the BepInEx root, one file per
            // assembly named after it.
            var dummyDirectory = Path.Combine(BepInEx.Paths.BepInExRootPath, "dummy");
            Directory.CreateDirectory(dummyDirectory);
            foreach (var assembly in dummy)
                assembly.Write(Path.Combine(dummyDirectory, assembly.Name + ".dll"));
        }

        // GameAssemblyPath is passed only when method-reference scanning is enabled, and the base
        // library directory only when it exists; otherwise both are null.
        var options = new InteropGenerationOptions
        {
            GameAssemblyPath = settings.ScanMethodRefs ? settings.GameAssemblyPath : null,
            Source = dummy,
            OutputDir = outputDirectory,
            RestorationReportPath = settings.InteropDirectory + ".restoration.json",
            InputHash = inputHash,
            UnityVersion = settings.UnityVersion,
            UnityBaseLibsDir = Directory.Exists(settings.BaseLibraryDirectory) ? settings.BaseLibraryDirectory : null,
            ObfuscatedNamesRegex = string.IsNullOrEmpty(settings.ObfuscationRegex)
                ? null
                : new System.Text.RegularExpressions.Regex(settings.ObfuscationRegex)
        };
        // The rename map is optional and is read only if the file exists.
        if (File.Exists(settings.RenameMapPath))
        {
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info, "Parsing deobfuscation rename mappings");
            options.ReadRenameMap(settings.RenameMapPath);
        }
        InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info, "Generating interop assemblies");
        InteropAssemblyGeneration.Run(options);
    }

    internal static void AddPlatformAssemblies(string directory)
    {
        if (!Directory.Exists(directory)) return;
        // Appends every DLL in the directory to the runtime's probe list, dropping duplicates
        // without regard to case; a missing list is treated as empty.
        var current = AppDomain.CurrentDomain.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
        var paths = current.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(Directory.EnumerateFiles(directory, "*.dll"))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        AppDomain.CurrentDomain.SetData("TRUSTED_PLATFORM_ASSEMBLIES", string.Join(Path.PathSeparator, paths));
    }

    private static void RegisterX86IfAbsent(InstructionSetId id)
    {
        // Registers an instruction set only when the lookup throws KeyNotFoundException, so an
        // existing registration is kept.
        try { InstructionSetRegistry.GetInstructionSet(id); }
        catch (KeyNotFoundException) { InstructionSetRegistry.RegisterInstructionSet<X86InstructionSet>(id); }
    }

    internal static void Cleanup(ref ExceptionDispatchInfo? failure, string operation, Action cleanup)
    {
        try { cleanup(); }
        catch (Exception error)
        {
            // Later failures are only logged; the first captured one is left in place so the
            // caller can rethrow it.
            failure ??= ExceptionDispatchInfo.Capture(error);
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Warning, $"Interop conversion cleanup failed: {operation}", error);
        }
    }

}
