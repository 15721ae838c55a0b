// Stand-in for AsmResolver.DotNet (TypeReference): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A type named by scope, namespace and name; defined elsewhere.</summary>
public partial class TypeReference : MetadataMember, ITypeDefOrRef, IResolutionScope
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public TypeReference(IResolutionScope? scope, Utf8String? ns, Utf8String? name) : this(null, scope, ns, name)
    {
    }

    public TypeReference(ModuleDefinition? module, IResolutionScope? scope, Utf8String? ns, Utf8String? name)
        : base(new MetadataToken(TableIndex.TypeRef, 0))
    {
        ContextModule = module ?? scope?.ContextModule;
        Scope = scope;
        Namespace = ns;
        Name = name;
    }

    public Utf8String? Namespace { get; set; }

    string? ITypeDescriptor.Namespace => Namespace;

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public IResolutionScope? Scope { get; set; }

    public ModuleDefinition? ContextModule { get; internal set; }

    public ModuleDefinition? Module => ContextModule;

    /// <summary>Whether the type is a value type, as its signature or resolution says.</summary>
    public bool IsValueType
    {
        get => _isValueType ??= Resolve()?.IsValueType ?? false;
        set => _isValueType = value;
    }

    private bool? _isValueType;

    /// <summary>The kind as far as known without resolving (null: not known).</summary>
    internal bool? KnownValueType
    {
        get => _isValueType;
        set => _isValueType = value;
    }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public ITypeDefOrRef? DeclaringType => Scope as ITypeDefOrRef;

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    public string FullName => TypeNameBuilder.GetFullName(this);

    public override string ToString() => FullName;

    AssemblyDescriptor? IResolutionScope.GetAssembly() => Scope?.GetAssembly();

    public TypeDefinition? Resolve() => (ContextModule ?? Scope?.ContextModule)?.MetadataResolver.ResolveType(this);

    IMemberDefinition? IMemberDescriptor.Resolve() => Resolve();

    public ITypeDefOrRef ToTypeDefOrRef() => this;

    public TypeSignature ToTypeSignature() =>
        (TypeSignature?)ContextModule?.CorLibTypeFactory.FromType(this) ?? new TypeDefOrRefSignature(this, IsValueType);

    public bool IsImportedInModule(ModuleDefinition module) => ContextModule == module
        && (Scope is null || Scope is ModuleDefinition own && own == module || Scope is IImportable importable && importable.IsImportedInModule(module));

    public ITypeDefOrRef ImportWith(ReferenceImporter importer) => importer.ImportType(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);
}
