using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using HarmonyLib;
using Mono.Cecil;

namespace Dortelio.Preloader;

/// <summary>
/// Finds BepInEx patcher plugins in a directory and registers each one with its patch
/// definitions. The RedLoader twin is RedAssemblyPatcher.AddPatchersFromDirectory.
/// </summary>
internal static class AssemblyPatcherDiscovery
{
    /// <summary>
    /// The name of the assembly that declares BasePatcher. Only that assembly, or one that
    /// references it, is scanned for patchers.
    /// </summary>
    private static readonly string PatcherAssemblyName = typeof(BasePatcher).Assembly.GetName().Name!;

    internal static void Discover(
        string directory,
        PatcherContext context,
        ManualLogSource log,
        AssemblyPatchingState state,
        ReaderParameters readerParameters)
    {
        // A missing directory is not a failure and adds nothing to DiscoveryFailureCount.
        if (!Directory.Exists(directory))
            return;
        var found = CompatibilityTypeDiscovery.Find(
            directory, (type, _) => ToPatcherPlugin(type, log), HasPatcherPlugins, null,
            readerParameters, static () => false);
        foreach (var (assemblyPath, patchers) in found)
        {
            // Assemblies with no accepted patcher types are never loaded.
            if (patchers.Count == 0)
                continue;
            Assembly source;
            try
            {
                // A load failure counts once and skips every patcher type found in that assembly.
                source = Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception exception)
            {
                state.DiscoveryFailureCount++;
                AssemblyPatcherDiagnostics.Write(() =>
                    log.LogError($"Failed to load patcher assembly [{assemblyPath}]: {exception}"));
                continue;
            }

            foreach (var metadata in patchers)
                try
                {
                    // Cecil separates nested type names with '/' and reflection uses '+'.
                    // throwOnError sends a missing type to the catch below.
                    Register(source.GetType(metadata.TypeName.Replace('/', '+'), true)!, context, log);
                }
                catch (Exception exception)
                {
                    // This counts one failure per type, and the assembly's other types still
                    // register.
                    state.DiscoveryFailureCount++;
                    AssemblyPatcherDiagnostics.Write(() =>
                        log.LogError($"Failed to load patchers from type [{metadata.TypeName}]: " +
                            (exception is ReflectionTypeLoadException loadError
                                ? TypeLoader.TypeLoadExceptionToString(loadError)
                                : exception.ToString())));
                }

            // The count is of types accepted from metadata, including any that failed to register
            // above.
            var name = source.GetName();
            AssemblyPatcherDiagnostics.Write(() =>
                log.LogInfo($"Discovered {patchers.Count} patcher type{(patchers.Count == 1 ? "" : "s")} in [{name.Name} {name.Version}]"));
        }
    }

    private static bool HasPatcherPlugins(AssemblyDefinition assembly) =>
        assembly.Name.Name == PatcherAssemblyName
        || assembly.MainModule.AssemblyReferences.Any(reference => reference.Name == PatcherAssemblyName);

    private static PatcherPluginMetadata? ToPatcherPlugin(TypeDefinition type, ManualLogSource log)
    {
        // Register can only instantiate a concrete, non-generic type, so others are dropped here
        // without a warning.
        if (type.IsInterface || type.IsAbstract || type.HasGenericParameters)
            return null;
        try
        {
            if (!Utility.IsSubtypeOf(type, typeof(BasePatcher)))
                return null;
        }
        catch (AssemblyResolutionException)
        {
            // A base type chain that cannot be resolved is treated as not a patcher.
            return null;
        }

        var info = PatcherPluginInfoAttribute.FromCecilType(type);
        // GUID must be non-empty and Name and Version non-null. Anything else is skipped with a
        // warning and is not counted as a failure.
        if (info == null || string.IsNullOrEmpty(info.GUID) || info.Version == null || info.Name == null)
        {
            log.LogWarning($"Skipping over type [{type.FullName}] as its patcher metadata is missing or invalid");
            return null;
        }
        return new PatcherPluginMetadata { TypeName = type.FullName };
    }

    /// <summary>
    /// The plugin and its definitions are registered only after every method is checked, so an
    /// exception registers nothing from this type.
    /// </summary>
    private static void Register(Type patcherType, PatcherContext context, ManualLogSource log)
    {
        if (patcherType.IsAbstract || patcherType.ContainsGenericParameters
            || !typeof(BasePatcher).IsAssignableFrom(patcherType))
            throw new InvalidOperationException("The loaded type is not a concrete BepInEx patcher.");
        // Activator needs a public parameterless constructor. Without one it throws, and the
        // caller counts the failure.
        var patcher = (BasePatcher)Activator.CreateInstance(patcherType)!;
        // Context is set before any definition is built, so every definition sees a patcher with
        // its context.
        patcher.Context = context;
        var definitions = new List<PatchDefinition>();
        // Static methods are never considered as patch methods.
        foreach (var method in patcherType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            var targets = MetadataHelper.GetAttributes<TargetAssemblyAttribute>(method).ToArray();
            var typeTargets = MetadataHelper.GetAttributes<TargetTypeAttribute>(method).ToArray();
            // Methods with no target attribute are skipped silently; only marked methods that fail
            // the checks get a warning.
            if (targets.Length == 0 && typeTargets.Length == 0)
                continue;
            if (!IsPatchMethod(method, targets, typeTargets))
            {
                AssemblyPatcherDiagnostics.Write(() =>
                    log.LogWarning($"Skipping method [{method.FullDescription()}] as it is not a valid patcher method"));
                continue;
            }
            // One definition is made per attribute, so a method with two TargetAssembly attributes
            // yields two definitions.
            definitions.AddRange(targets.Select(target => new PatchDefinition(target, patcher, method)));
            definitions.AddRange(typeTargets.Select(target => new PatchDefinition(target, patcher, method)));
        }
        context.PatcherPlugins.Add(patcher);
        context.PatchDefinitions.AddRange(definitions);
    }

    /// <summary>
    /// A patch method is non-generic, returns void or bool and takes an assembly (by value or by
    /// ref, for TargetAssembly) or a type (for TargetType), then an optional file name string.
    /// </summary>
    private static bool IsPatchMethod(
        MethodInfo method,
        TargetAssemblyAttribute[] targets,
        TargetTypeAttribute[] typeTargets)
    {
        var parameters = method.GetParameters();
        // For example, void Patch(ref AssemblyDefinition) or bool Patch(TypeDefinition, string)
        // pass. Three parameters or an int return fail.
        if (method.IsGenericMethod || method.ContainsGenericParameters
            || parameters.Length is < 1 or > 2
            || (parameters.Length == 2 && parameters[1].ParameterType != typeof(string))
            || (method.ReturnType != typeof(void) && method.ReturnType != typeof(bool)))
            return false;
        var parameterType = parameters[0].ParameterType;
        // A method may not carry both attribute kinds; mixing them makes it invalid whatever its
        // parameter is.
        var valid = ((parameterType == typeof(AssemblyDefinition)
                || parameterType == typeof(AssemblyDefinition).MakeByRefType())
                && targets.Length > 0 && typeTargets.Length == 0)
            || (parameterType == typeof(TypeDefinition) && typeTargets.Length > 0 && targets.Length == 0);
        // TargetType needs both the assembly and the type name to be non-empty.
        return valid
            && targets.All(target => !string.IsNullOrEmpty(target.TargetAssembly))
            && typeTargets.All(target => !string.IsNullOrEmpty(target.TargetAssembly)
                && !string.IsNullOrEmpty(target.TargetType));
    }
}
