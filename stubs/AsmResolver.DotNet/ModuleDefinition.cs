// Stand-in for AsmResolver.DotNet (ModuleDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A module: its types and the references it holds. Read and written through Mono.Cecil.</summary>
public partial class ModuleDefinition : MetadataMember, IResolutionScope, IHasCustomAttribute, IOwnedCollectionElement<AssemblyDefinition>
{
    private CorLibTypeFactory? _corLibTypeFactory;
    private ReferenceImporter? _defaultImporter;
    private IMetadataResolver? _metadataResolver;
    private readonly List<CustomAttribute> _customAttributes = new();

    public ModuleDefinition(Utf8String? name) : this(name, null)
    {
    }

    /// <summary>Creates a module whose corlib is the given reference (the running runtime's when null).</summary>
    public ModuleDefinition(Utf8String? name, AssemblyReference? corLib) : base(new MetadataToken(TableIndex.Module, 1))
    {
        Name = name;
        TopLevelTypes = new OwnedCollection<ModuleDefinition, TypeDefinition>(this);
        AssemblyReferences = new OwnedCollection<ModuleDefinition, AssemblyReference>(this);
        ModuleReferences = new List<ModuleReference>();
        Mvid = Guid.NewGuid();
        corLib ??= KnownCorLibs.FromRuntime();
        AssemblyReferences.Add(corLib);
        _corLibTypeFactory = new CorLibTypeFactory(corLib);
        _corLibTypeFactory.Module = this;
        // Every module carries the <Module> type, as the runtime expects.
        TopLevelTypes.Add(new TypeDefinition(null, "<Module>", 0));
    }

    internal ModuleDefinition(Utf8String? name, bool bare) : base(new MetadataToken(TableIndex.Module, 1))
    {
        Name = name;
        TopLevelTypes = new OwnedCollection<ModuleDefinition, TypeDefinition>(this);
        AssemblyReferences = new OwnedCollection<ModuleDefinition, AssemblyReference>(this);
        ModuleReferences = new List<ModuleReference>();
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public Guid Mvid { get; set; }

    /// <summary>The file the module was read from, if any.</summary>
    public string? FilePath { get; internal set; }

    public string RuntimeVersion { get; set; } = "v4.0.30319";

    /// <summary>File details of a module read from disk, written back with it.</summary>
    internal CecilModuleInfo? CecilInfo { get; set; }

    public AssemblyDefinition? Assembly { get; private set; }

    AssemblyDefinition? IOwnedCollectionElement<AssemblyDefinition>.Owner { get => Assembly; set => Assembly = value; }

    ModuleDefinition? IModuleProvider.ContextModule => this;

    public IList<TypeDefinition> TopLevelTypes { get; }

    public IList<AssemblyReference> AssemblyReferences { get; }

    public IList<ModuleReference> ModuleReferences { get; }

    /// <summary>The types this module exports from other assemblies (type forwarders).</summary>
    public IList<ExportedType> ExportedTypes { get; } = new List<ExportedType>();

    private Dictionary<(string, string), TypeDefinition>? _typeIndex;

    /// <summary>The top-level type with the namespace and name, through an index kept in step with TopLevelTypes.</summary>
    internal TypeDefinition? FindTopLevelType(string? ns, string? name)
    {
        var key = (ns ?? string.Empty, name ?? string.Empty);
        if (_typeIndex is not null && _typeIndex.TryGetValue(key, out var hit)
            && hit.DeclaringModule == this && hit.DeclaringType is null && hit.Name == key.Item2 && (hit.Namespace ?? string.Empty) == key.Item1)
            return hit;
        if (_typeIndex is not null && _typeIndex.Count == TopLevelTypes.Count
            && !TopLevelTypes.Any(type => type.Name == key.Item2 && (type.Namespace ?? string.Empty) == key.Item1))
            return null;
        var index = new Dictionary<(string, string), TypeDefinition>();
        foreach (var type in TopLevelTypes)
            index.TryAdd(((string?)type.Namespace ?? string.Empty, (string?)type.Name ?? string.Empty), type);
        _typeIndex = index;
        return index.GetValueOrDefault(key);
    }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public CorLibTypeFactory CorLibTypeFactory
    {
        get
        {
            if (_corLibTypeFactory is null)
            {
                _corLibTypeFactory = new CorLibTypeFactory(KnownCorLibs.FindIn(this));
                _corLibTypeFactory.Module = this;
            }

            return _corLibTypeFactory;
        }
        internal set
        {
            _corLibTypeFactory = value;
            value.Module = this;
        }
    }

    public ReferenceImporter DefaultImporter => _defaultImporter ??= new ReferenceImporter(this);

    /// <summary>Resolves this module's references; defaults to probing the module's folder and the runtime's.</summary>
    public IMetadataResolver MetadataResolver
    {
        get => _metadataResolver ??= new DefaultMetadataResolver(new DirectoryAssemblyResolver(
            FilePath is null ? null : Path.GetDirectoryName(Path.GetFullPath(FilePath))));
        set => _metadataResolver = value;
    }

    AssemblyDescriptor? IResolutionScope.GetAssembly() => Assembly;

    /// <summary>Every type of the module, nested ones right after their declaring type.</summary>
    public IEnumerable<TypeDefinition> GetAllTypes()
    {
        var stack = new Stack<TypeDefinition>();
        for (var i = TopLevelTypes.Count - 1; i >= 0; i--) stack.Push(TopLevelTypes[i]);
        while (stack.Count > 0)
        {
            var type = stack.Pop();
            yield return type;
            for (var i = type.NestedTypes.Count - 1; i >= 0; i--) stack.Push(type.NestedTypes[i]);
        }
    }

    public TypeDefinition GetModuleType()
    {
        var existing = TopLevelTypes.FirstOrDefault(type => type.IsModuleType);
        if (existing is not null) return existing;
        var created = new TypeDefinition(null, "<Module>", 0);
        TopLevelTypes.Insert(0, created);
        return created;
    }

    public TypeDefinition GetOrCreateModuleType() => GetModuleType();

    public static ModuleDefinition FromFile(string filePath) =>
        AssemblyDefinition.FromFile(filePath).ManifestModule!;

    public static ModuleDefinition FromBytes(byte[] buffer) =>
        AssemblyDefinition.FromBytes(buffer).ManifestModule!;

    public void Write(string filePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        using var stream = File.Create(filePath);
        Write(stream);
    }

    public void Write(Stream stream) => CecilModuleWriter.Write(this, stream);

    public override string ToString() => Name ?? "<module>";
}
