// Stand-in for AsmResolver.DotNet (TypeSpecification): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A type given by a signature (generic instance, array, pointer...), usable where a TypeDefOrRef goes.</summary>
public partial class TypeSpecification : MetadataMember, ITypeDefOrRef
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public TypeSpecification(TypeSignature? signature) : base(new MetadataToken(TableIndex.TypeSpec, 0)) => Signature = signature;

    public TypeSignature? Signature { get; set; }

    public string? Namespace => Signature?.Namespace;

    public string? Name => Signature?.Name;

    public string FullName => Signature?.FullName ?? "<<<NULL>>>";

    public override string ToString() => FullName;

    public IResolutionScope? Scope => Signature?.Scope;

    public bool IsValueType => Signature?.IsValueType ?? false;

    public ModuleDefinition? ContextModule => Signature?.ContextModule;

    public ModuleDefinition? Module => ContextModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public ITypeDefOrRef? DeclaringType => Signature?.DeclaringType as ITypeDefOrRef;

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    public TypeDefinition? Resolve() => Signature?.Resolve();

    IMemberDefinition? IMemberDescriptor.Resolve() => Resolve();

    public ITypeDefOrRef ToTypeDefOrRef() => this;

    public TypeSignature ToTypeSignature() => Signature!;

    public bool IsImportedInModule(ModuleDefinition module) => Signature?.IsImportedInModule(module) ?? false;

    public ITypeDefOrRef ImportWith(ReferenceImporter importer) => importer.ImportType(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);
}
