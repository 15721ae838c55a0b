/*
 * Reads BepInEx plugin metadata from Mono.Cecil type definitions without loading the plugin
 * assembly. Read rejects types that cannot be instantiated, walks the type's ancestry to require
 * BasePlugin, and reads the type's own BepInPlugin attribute. It validates that attribute through
 * TryCreateIdentity, then collects process, dependency and incompatibility attributes from the
 * type and every resolved ancestor. Read returns null whenever a check fails, so callers treat
 * null as "not a plugin".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Mono.Cecil;

namespace Dortelio.Loader
{
    internal static class BepInExPluginMetadata
    {
        /// <summary>
        /// The whole GUID must be one or more letters, digits, dots, underscores or hyphens.
        /// Because \A and \z anchor the pattern, "my.plugin-1" passes but "my plugin" and a value
        /// with a trailing newline fail.
        /// </summary>
        private static readonly Regex AllowedGuid = new(@"\A[a-zA-Z0-9\._\-]+\z");

        internal static bool TryCreateIdentity(string? guid, string? name, string? version, out BepInPlugin? metadata)
        {
            metadata = null;
            // An empty name is accepted; only a null name is rejected.
            if (string.IsNullOrEmpty(guid) || !AllowedGuid.IsMatch(guid) || name is null)
                return false;
            BepInPlugin candidate = new(guid, name, version);
            // If the BepInPlugin constructor leaves Version null for the given version text, the
            // identity is rejected and metadata stays null.
            if (candidate.Version is null)
                return false;
            metadata = candidate;
            return true;
        }

        internal static PluginInfo? Read(TypeDefinition? type, string? assemblyLocation)
        {
            // Interfaces, abstract types and open generic types cannot be instantiated as plugins,
            // so they are rejected before any resolution work.
            if (type is null || type.IsInterface || type.IsAbstract || type.HasGenericParameters)
                return null;

            TypeDefinition[] ancestry;
            try
            {
                // The ancestry is materialized once so that resolution failures surface inside
                // this try and the same list can be reused for the attribute scan. Only
                // AssemblyResolutionException is caught here, so a cycle's
                // InvalidOperationException propagates to the caller.
                ancestry = [.. Ancestry(type)];
                // Cecil types and runtime types are distinct objects, so the check compares full
                // names.
                if (!ancestry.Any(ancestor => ancestor.FullName == typeof(BasePlugin).FullName))
                    return null;
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }

            // BepInPlugin is looked up only on the type itself. Process, dependency and
            // incompatibility attributes, by contrast, are also gathered from ancestors.
            CustomAttribute? pluginAttribute = type.CustomAttributes.FirstOrDefault(attribute => attribute.AttributeType.FullName == typeof(BepInPlugin).FullName);
            if (pluginAttribute is null)
                return null;

            // Positions 0, 1 and 2 are taken as GUID, name and version. A missing or invalid
            // identity rejects the type.
            if (!TryCreateIdentity((string?)pluginAttribute.ConstructorArguments[0].Value,
                    (string?)pluginAttribute.ConstructorArguments[1].Value,
                    (string?)pluginAttribute.ConstructorArguments[2].Value,
                    out BepInPlugin? metadata))
                return null;

            List<BepInProcess> processes = [];
            List<BepInDependency> dependencies = [];
            List<BepInIncompatibility> incompatibilities = [];
            // The ancestry starts with the type itself, so its own attributes come first, followed
            // by each base type up to but not including System.Object.
            foreach (TypeDefinition ancestor in ancestry)
                foreach (CustomAttribute attribute in ancestor.CustomAttributes)
                {
                    string? attributeName = attribute.AttributeType.FullName;
                    if (attributeName == typeof(BepInProcess).FullName)
                        processes.Add(new((string?)attribute.ConstructorArguments[0].Value));
                    else if (attributeName == typeof(BepInDependency).FullName)
                    {
                        string? dependencyId = (string?)attribute.ConstructorArguments[0].Value;
                        // The second argument is either a minimum-version string or a
                        // DependencyFlags value, and the pattern test picks the matching
                        // constructor overload.
                        object? dependencyArgument = attribute.ConstructorArguments[1].Value;
                        dependencies.Add(dependencyArgument is string minimumVersion
                            ? new(dependencyId, minimumVersion)
                            : new(dependencyId, (BepInDependency.DependencyFlags)dependencyArgument!));
                    }
                    else if (attributeName == typeof(BepInIncompatibility).FullName)
                        incompatibilities.Add(new((string?)attribute.ConstructorArguments[0].Value));
                }

            // TargettedBepInExVersion comes from this module's reference to BepInEx.Core. Without
            // such a reference, it falls back to new Version(), which is 0.0.
            AssemblyNameReference? bepInExCore = type.Module.AssemblyReferences.FirstOrDefault(reference => reference.Name == "BepInEx.Core");
            return new()
            {
                Metadata = metadata,
                Processes = processes,
                Dependencies = dependencies,
                Incompatibilities = incompatibilities,
                TypeName = type.FullName,
                TargettedBepInExVersion = bepInExCore?.Version ?? new Version(),
                Location = assemblyLocation
            };
        }

        /// <summary>
        /// Lazily yields the type and then each resolved base type, stopping at System.Object or
        /// when a base is missing or Resolve returns null. A reference-equality set detects
        /// revisiting a type and throws.
        /// </summary>
        private static IEnumerable<TypeDefinition> Ancestry(TypeDefinition type)
        {
            HashSet<TypeDefinition> visited = new(ReferenceEqualityComparer.Instance);
            while (type is not null && type.FullName != "System.Object")
            {
                if (!visited.Add(type))
                    throw new InvalidOperationException($"Plugin ancestry contains a cycle at {type.FullName}.");
                yield return type;
                type = type.BaseType?.Resolve() ?? null!;
            }
        }
    }
}
