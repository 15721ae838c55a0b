using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Signatures;
using AsmResolver;

namespace Dortelio.Preloader;

internal static class InteropWwwAssembly
{
    private const string AssemblyName = "UnityEngine.UnityWebRequestWWWModule";
    private const string ModuleName = AssemblyName + ".dll";
    /// <summary>
    /// Maps each placeholder assembly to the Unity manifest module it stands for; the weak keys do
    /// not keep placeholder assemblies alive.
    /// </summary>
    private static readonly ConditionalWeakTable<AssemblyDefinition, ModuleDefinition> Prepared = new();

    internal static void Prepare(InteropGenerationOptions options, InteropAssemblyMetadata game, InteropAssemblyMetadata unity)
    {
        var source = unity.Assemblies.SingleOrDefault(assembly => assembly.Name == AssemblyName);
        // A missing source gives a null version ID, which never equals the parsed Guid, so an
        // absent assembly also returns here quietly.
        if (source?.ManifestModule?.Mvid != Guid.Parse("51a8b350-562c-460c-a41b-4d62f6375839"))
        {
            return;
        }
        // Both paths must be set and both files must exist with the expected digest; otherwise the
        // step is skipped rather than failing.
        if (string.IsNullOrEmpty(options.UnityBaseLibsDir) || string.IsNullOrEmpty(options.GameAssemblyPath) ||
            !MatchesHash(Path.Combine(options.UnityBaseLibsDir, ModuleName), "B828F2A9F87C024616D1F82CAFC3F8AAB2AA960BD38E1A6D1FED5814C5D2CBB5") ||
            !MatchesHash(options.GameAssemblyPath, "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B"))
        {
            return;
        }

        // This proof is the compatibility gate: the source is the exact Unity base-library shape.
        if (source.Modules.Count != 1 || source.ManifestModule.Name != ModuleName || source.Version != new Version(0, 0, 0, 0) ||
            !string.IsNullOrEmpty(source.Culture?.ToString()) || source.HasPublicKey || source.PublicKey is { Length: > 0 })
        {
            throw Invalid("the source assembly identity differs from its inspected contract");
        }
        // Names are compared ignoring case, and module names are checked too, so a game assembly
        // that differs only in letter case is still caught as a conflict.
        var existing = game.Assemblies.Where(assembly => string.Equals(assembly.Name?.ToString(), AssemblyName, StringComparison.OrdinalIgnoreCase) ||
            assembly.Modules.Any(module => string.Equals(module.Name?.ToString(), ModuleName, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (existing.Length != 0)
        {
            // An existing entry is reused only if its name is an exact ordinal match and it has
            // one module, the source version, no culture and no key; a name that matches only when
            // case is ignored fails this test and throws below.
            if (existing.Length == 1 && existing[0].Name == AssemblyName && existing[0].Modules.Count == 1 &&
                existing[0].ManifestModule.Name == ModuleName && existing[0].Version == source.Version &&
                string.IsNullOrEmpty(existing[0].Culture?.ToString()) && !existing[0].HasPublicKey && existing[0].PublicKey is not { Length: > 0 })
            {
                return; // An identical target may already be present; use it, but never invent or merge a diverging module.
            }
            throw Invalid("the target contains a conflicting assembly or module identity");
        }
        // The placeholder has no types and no attributes; RestoreAttributes later requires that it
        // still has no attributes.
        var assemblyOnly = new AssemblyDefinition((Utf8String)AssemblyName, source.Version);
        assemblyOnly.Modules.Add(new ModuleDefinition((Utf8String)ModuleName));
        game.Add(assemblyOnly);
        Prepared.Add(assemblyOnly, source.ManifestModule);
    }

    /// <summary>
    /// True only when target is the manifest module of a registered placeholder whose recorded
    /// source is this same source module.
    /// </summary>
    internal static bool IsPrepared(ModuleDefinition? target, ModuleDefinition source) =>
        target?.Assembly != null && Prepared.TryGetValue(target.Assembly, out var preparedSource) && preparedSource == source && target.Assembly.ManifestModule == target;

    /// <summary>
    /// Handles only generated assemblies whose original is a registered placeholder; all others are
    /// left untouched.
    /// </summary>
    internal static void RestoreAttributes(InteropRewriteContext context)
    {
        foreach (var generated in context.Assemblies)
        {
            if (generated.OriginalAssembly != null && Prepared.TryGetValue(generated.OriginalAssembly, out var source))
            {
                var assembly = generated.NewAssembly;
                var module = assembly.ManifestModule!;
                // The generated assembly and module must still carry no attributes, so the copy
                // below cannot duplicate any entry.
                if (assembly.Name != AssemblyName || assembly.Version != source.Assembly!.Version ||
                    assembly.Modules.Count != 1 || module.Name != ModuleName || assembly.CustomAttributes.Count != 0 || module.CustomAttributes.Count != 0)
                {
                    throw Invalid("the generated assembly no longer matches its prepared metadata");
                }
                var assemblyAttributes = new List<CustomAttribute>();
                // Counts source attributes by declaring type's full name, including the two kinds
                // that are checked but not copied.
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var original in source.Assembly.CustomAttributes)
                {
                    var declaring = original.Constructor?.DeclaringType?.FullName ?? throw Invalid("a source attribute has no declaring type");
                    counts.TryGetValue(declaring, out var preceding);
                    counts[declaring] = preceding + 1;
                    switch (declaring)
                    {
                        case "System.Runtime.CompilerServices.InternalsVisibleToAttribute":
                            assemblyAttributes.Add(Clr(original, typeof(System.Runtime.CompilerServices.InternalsVisibleToAttribute), [typeof(string)], module));
                            break;
                        case "System.Diagnostics.DebuggableAttribute":
                            // The debugging attribute is checked and then dropped: it needs
                            // exactly one fixed argument of the DebuggingModes type equal to 0x107
                            // and no named arguments.
                            if (original.Signature is not { FixedArguments: [{ ArgumentType.FullName: "System.Diagnostics.DebuggableAttribute+DebuggingModes", Element: int mode }], NamedArguments.Count: 0 } || mode != 0x107)
                            {
                                throw Invalid("the source debugging attribute differs from its inspected contract");
                            }
                            break;
                        case "System.Runtime.CompilerServices.CompilationRelaxationsAttribute":
                            assemblyAttributes.Add(Clr(original, typeof(System.Runtime.CompilerServices.CompilationRelaxationsAttribute), [typeof(int)], module));
                            break;
                        case "System.Runtime.CompilerServices.ExtensionAttribute":
                            assemblyAttributes.Add(Clr(original, typeof(System.Runtime.CompilerServices.ExtensionAttribute), [], module));
                            break;
                        case "System.Runtime.CompilerServices.RuntimeCompatibilityAttribute":
                            assemblyAttributes.Add(Clr(original, typeof(System.Runtime.CompilerServices.RuntimeCompatibilityAttribute), [], module));
                            break;
                        // The Unity marker is checked for an empty signature and is not copied.
                        case "UnityEngine.UnityEngineModuleAssembly":
                            if (original.Signature is not { FixedArguments.Count: 0, NamedArguments.Count: 0 })
                            {
                                throw Invalid("the native Unity assembly marker has an unexpected signature");
                            }
                            break;
                        default:
                            throw Invalid("an unsupported source assembly attribute was found: " + declaring);
                    }
                }
                // This is a complete inspected contract, not a sample of metadata. A new native assembly must be rejected, not partially cloned.
                if (counts.Count != 6 || counts.GetValueOrDefault("System.Runtime.CompilerServices.InternalsVisibleToAttribute") != 152 ||
                    counts.Any(pair => pair.Key != "System.Runtime.CompilerServices.InternalsVisibleToAttribute" && pair.Value != 1) ||
                    assemblyAttributes.Count != 155 || source.CustomAttributes.Count != 1)
                {
                    throw Invalid("the source assembly or module attribute set differs from its inspected contract");
                }
                // The single module attribute is rebuilt as an argumentless UnverifiableCode
                // attribute; Clr throws if the source attribute's constructor type differs.
                var moduleAttribute = Clr(source.CustomAttributes[0], typeof(System.Security.UnverifiableCodeAttribute), [], module);
                // Every attribute is built and checked before any is added, so a throw above
                // leaves the generated assembly unchanged.
                foreach (var attribute in assemblyAttributes)
                {
                    assembly.CustomAttributes.Add(attribute);
                }
                module.CustomAttributes.Add(moduleAttribute);
            }
        }
    }

    /// <summary>
    /// Hashes the whole file with SHA-256 and compares uppercase hex from Convert.ToHexString
    /// ordinally, so expected values must be uppercase.
    /// </summary>
    private static bool MatchesHash(string path, string expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)) == expected;
    }

    private static InvalidDataException Invalid(string detail) =>
        new("Legacy WWW assembly metadata is incompatible: " + detail + ".");

    /// <summary>
    /// Rebuilds a source attribute against a constructor of a runtime type, imported into the
    /// target module. The source constructor must be an instance .ctor returning void whose
    /// parameter type names equal the given parameters in order, with one fixed argument per
    /// parameter.
    /// </summary>
    private static CustomAttribute Clr(CustomAttribute original, Type type, Type[] parameters, ModuleDefinition module)
    {
        var constructor = type.GetConstructor(parameters) ?? throw Invalid("the CLR attribute constructor is unavailable: " + type.FullName);
        var originalSignature = original.Signature;
        if (original.Constructor?.Name != ".ctor" || original.Constructor.DeclaringType?.FullName != type.FullName ||
            original.Constructor.Signature is not { HasThis: true, GenericParameterCount: 0, ReturnType.FullName: "System.Void", ParameterTypes: var constructorParameters } ||
            constructorParameters.Select(parameter => parameter.FullName).SequenceEqual(parameters.Select(parameter => parameter.FullName)) == false ||
            originalSignature?.FixedArguments.Count != parameters.Length)
        {
            throw Invalid("a source CLR attribute constructor differs from its inspected contract");
        }
        // Starts from an empty signature; arguments are appended in parameter order below.
        var attribute = new CustomAttribute(module.DefaultImporter.ImportMethod(constructor), new CustomAttributeSignature());
        for (var index = 0; index < parameters.Length; index++)
        {
            // Each argument's type name must match its parameter, for example System.String for
            // InternalsVisibleTo, and only the element value is carried over.
            if (originalSignature.FixedArguments[index].ArgumentType.FullName != parameters[index].FullName)
            {
                throw Invalid("a source CLR attribute argument has an unexpected type");
            }
            attribute.Signature!.FixedArguments.Add(new(
                module.DefaultImporter.ImportTypeSignature(parameters[index]), originalSignature.FixedArguments[index].Element));
        }
        // RuntimeCompatibility is the only kind allowed a named argument: exactly one
        // WrapNonExceptionThrows property set to true, re-created with the target module's Boolean
        // type.
        if (type == typeof(System.Runtime.CompilerServices.RuntimeCompatibilityAttribute))
        {
            if (originalSignature.NamedArguments.Count != 1)
            {
                throw Invalid("the runtime compatibility property is missing");
            }
            if (original.Signature.NamedArguments[0] is not { MemberType: CustomAttributeArgumentMemberType.Property, MemberName.Value: "WrapNonExceptionThrows", ArgumentType.FullName: "System.Boolean", Argument.ArgumentType.FullName: "System.Boolean", Argument.Element: true })
            {
                throw Invalid("the runtime compatibility property differs from its inspected contract");
            }
            attribute.Signature!.NamedArguments.Add(new(CustomAttributeArgumentMemberType.Property, original.Signature.NamedArguments[0].MemberName, module.CorLibTypeFactory.Boolean, new(module.CorLibTypeFactory.Boolean, true)));
        }
        else if (originalSignature.NamedArguments.Count != 0)
        {
            throw Invalid("a source CLR attribute has unexpected named arguments");
        }
        return attribute;
    }
}
