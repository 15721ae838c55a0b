// Stand-in for AsmResolver.DotNet (AssemblyResolverBase): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.IO;

namespace AsmResolver.DotNet;

/// <summary>Resolves assemblies from its cache, then its search directories, then the runtime's directories.</summary>
public abstract partial class AssemblyResolverBase : IAssemblyResolver
{
    private static readonly string[] Extensions = { ".dll", ".exe" };
    /// <summary>
    /// Unlike AsmResolver, whose cache compares the full identity (version, culture and key token),
    /// this cache matches on name alone, so all versions of an assembly share one entry.
    /// </summary>
    private readonly Dictionary<AssemblyDescriptor, AssemblyDefinition> _cache = new(AssemblyNameComparer.Instance);

    protected AssemblyResolverBase(IFileService fileService) => FileService = fileService;

    public IFileService FileService { get; }

    public IList<string> SearchDirectories { get; } = new List<string>();

    public AssemblyDefinition? Resolve(AssemblyDescriptor assembly)
    {
        lock (_cache)
        {
            if (_cache.TryGetValue(assembly, out var cached)) return cached;
        }

        var path = ProbeSearchDirectories(assembly) ?? ProbeRuntimeDirectories(assembly);
        if (path is null) return null;
        AssemblyDefinition loaded;
        try
        {
            loaded = LoadAssemblyFromFile(path);
        }
        catch (Exception exception) when (exception is IOException or BadImageFormatException or UnauthorizedAccessException)
        {
            return null;
        }

        lock (_cache)
        {
            if (_cache.TryGetValue(assembly, out var raced)) return raced;
            _cache[assembly] = loaded;
        }

        return loaded;
    }

    protected virtual AssemblyDefinition LoadAssemblyFromFile(string path) => AssemblyDefinition.FromFile(path);

    public void AddToCache(AssemblyDescriptor descriptor, AssemblyDefinition definition)
    {
        lock (_cache) _cache[descriptor] = definition;
    }

    public bool RemoveFromCache(AssemblyDescriptor descriptor)
    {
        lock (_cache) return _cache.Remove(descriptor);
    }

    public bool HasCached(AssemblyDescriptor descriptor)
    {
        lock (_cache) return _cache.ContainsKey(descriptor);
    }

    public void ClearCache()
    {
        lock (_cache) _cache.Clear();
    }

    protected string? ProbeSearchDirectories(AssemblyDescriptor assembly)
    {
        foreach (var directory in SearchDirectories)
        {
            var found = ProbeDirectory(assembly, directory);
            if (found is not null) return found;
        }

        return null;
    }

    protected static string? ProbeDirectory(AssemblyDescriptor assembly, string directory)
    {
        if (string.IsNullOrEmpty(assembly.Name) || !Directory.Exists(directory)) return null;
        foreach (var extension in Extensions)
        {
            var candidate = Path.Combine(directory, assembly.Name + extension);
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>Cache keys: the assembly name, case-insensitive (each corlib name is its own: facades forward only part).</summary>
    private sealed partial class AssemblyNameComparer : IEqualityComparer<AssemblyDescriptor>
    {
        internal static readonly AssemblyNameComparer Instance = new();

        public bool Equals(AssemblyDescriptor? x, AssemblyDescriptor? y) =>
            string.Equals(x?.Name?.Value, y?.Name?.Value, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode(AssemblyDescriptor obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name?.Value ?? string.Empty);
    }

    /// <summary>Finds the assembly among the runtime's own libraries, or returns null.</summary>
    protected abstract string? ProbeRuntimeDirectories(AssemblyDescriptor assembly);
}
