using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using AsmResolver.DotNet;
using AsmResolver.IO;

namespace Dortelio.Preloader
{
    internal sealed partial class InteropMethodTranslator
    {
    }

    /// <summary>
    /// Holds the lookup tables for one assembly being rewritten, linking each type context to its
    /// original definition, its rewritten definition and a full name.
    /// </summary>
    internal sealed class InteropAssemblyContext
    {
        /// <summary>
        /// Keyed by the name passed at registration, or else by the original type's full name, or
        /// the new type's if there is no original.
        /// </summary>
        private readonly Dictionary<string, InteropTypeContext> typesByName = new Dictionary<string, InteropTypeContext>();

        private readonly Dictionary<TypeDefinition, InteropTypeContext> originalTypes = new Dictionary<TypeDefinition, InteropTypeContext>();

        private readonly Dictionary<TypeDefinition, InteropTypeContext> rewrittenTypes = new Dictionary<TypeDefinition, InteropTypeContext>();

        internal InteropAssemblyContext(
            InteropRewriteContext context, AssemblyDefinition original,
            AssemblyDefinition target)
        {
            GlobalContext = context;
            OriginalAssembly = original;
            NewAssembly = target;
            Imports = context.GetImports(target.ManifestModule);
        }

        internal InteropRewriteContext GlobalContext { get; }

        internal AssemblyDefinition OriginalAssembly { get; }

        internal AssemblyDefinition NewAssembly { get; }

        internal InteropRuntimeReferences Imports { get; }

        /// <summary>
        /// Only lists contexts registered with a non-null OriginalType, so types that exist only in
        /// the new assembly are left out.
        /// </summary>
        internal IEnumerable<InteropTypeContext> Types
        {
            get { return originalTypes.Values; }
        }

        /// <summary>
        /// A later registration with the same key replaces the earlier entry in each table.
        /// </summary>
        internal void RegisterTypeRewrite(InteropTypeContext type, string
            sourceFullName = null)
        {
            if (type.OriginalType != null) originalTypes[type.OriginalType] = type;
            rewrittenTypes[type.NewType] = type;
            // With sourceFullName null and no original type, a new type named "A.B" is stored
            // under "A.B".
            typesByName[sourceFullName ?? (type.OriginalType ?? type.NewType).FullName] = type;
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException if the type was never registered; use
        /// TryGetContextForOriginalType when it may be absent.
        /// </summary>
        internal InteropTypeContext GetContextForOriginalType(TypeDefinition type)
        {
            return originalTypes[type];
        }

        internal InteropTypeContext GetContextForNewType(TypeDefinition type)
        {
            return rewrittenTypes[type];
        }

        internal InteropTypeContext GetTypeByName(string name)
        {
            return typesByName[name];
        }

        /// <summary>
        /// Returns null instead of throwing when the type is unknown.
        /// </summary>
        internal InteropTypeContext TryGetContextForOriginalType(TypeDefinition type)
        {
            InteropTypeContext result;
            return originalTypes.TryGetValue(type, out result) ? result : null;
        }

        internal InteropTypeContext TryGetTypeByName(string name)
        {
            InteropTypeContext result;
            return typesByName.TryGetValue(name, out result) ? result : null;
        }
    }

    internal sealed partial class InteropAssemblyMetadata : IDisposable
    {
        private readonly InteropAssemblyResolver resolver = new
            InteropAssemblyResolver();

        private readonly List<AssemblyDefinition> assemblies = new
            List<AssemblyDefinition>();

        /// <summary>
        /// Select is lazy, so each file is loaded while the other constructor enumerates it, and a
        /// load failure is caught there after earlier assemblies were added.
        /// </summary>
        internal InteropAssemblyMetadata(IEnumerable<string> paths) : this(paths
            .Select<string, AssemblyDefinition>(AssemblyDefinition.FromFile))
        {
        }

        internal InteropAssemblyMetadata(IEnumerable<AssemblyDefinition> source)
        {
            try
            {
                foreach (var assembly in source) Add(assembly);
            }
            catch (Exception exception)
            {
                // Capturing keeps the original stack trace, so Throw rethrows the first exception
                // even after cleanup runs.
                var captured = ExceptionDispatchInfo.Capture(exception);
                InteropConversion.Cleanup(ref captured,
                    "dispose partially loaded assembly metadata", Dispose);
                captured.Throw();
            }
        }

        internal IReadOnlyList<AssemblyDefinition> Assemblies { get { return
            assemblies; } }

        internal void Add(AssemblyDefinition assembly)
        {
            assemblies.Add(assembly);
            // Every added module resolves references through the same resolver, so assemblies in
            // this set can find each other.
            assembly.ManifestModule.MetadataResolver = new
                DefaultMetadataResolver(resolver);
            resolver.Register(assembly);
        }
    }

    internal sealed class InteropAssemblyResolver : AssemblyResolverBase
    {
        internal InteropAssemblyResolver() : base(new ByteArrayFileService())
        {
        }

        /// <summary>
        /// Returning null skips runtime directory probing.
        /// </summary>
        protected override string ProbeRuntimeDirectories(AssemblyDescriptor
            assembly)
        {
            return null;
        }

        internal void Register(AssemblyDefinition assembly)
        {
            // Places the already loaded definition in the cache, so a matching reference resolves
            // to this instance rather than a fresh load.
            AddToCache(assembly, assembly);
        }
    }
}
