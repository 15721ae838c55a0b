// Stand-in for AsmResolver.DotNet (Signatures.TypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A type as a signature blob describes it.</summary>
public abstract partial class TypeSignature : ExtendableBlobSignature, ITypeDescriptor
{
    public abstract ElementType ElementType { get; }

    public abstract string? Name { get; }

    public abstract string? Namespace { get; }

    public virtual string FullName => string.IsNullOrEmpty(Namespace) ? Name ?? string.Empty : $"{Namespace}.{Name}";

    public override string ToString() => FullName;

    public abstract IResolutionScope? Scope { get; }

    public abstract bool IsValueType { get; }

    public abstract ModuleDefinition? ContextModule { get; }

    public ModuleDefinition? Module => ContextModule;

    public virtual ITypeDescriptor? DeclaringType => GetUnderlyingTypeDefOrRef()?.DeclaringType;

    /// <summary>The named type under the signature (the element type of an array, the generic type...).</summary>
    public abstract ITypeDefOrRef? GetUnderlyingTypeDefOrRef();

    public virtual TypeDefinition? Resolve() => GetUnderlyingTypeDefOrRef()?.Resolve();

    IMemberDefinition? IMemberDescriptor.Resolve() => Resolve();

    public virtual ITypeDefOrRef ToTypeDefOrRef() => new TypeSpecification(this);

    public TypeSignature ToTypeSignature() => this;

    /// <summary>The name of the assembly that defines the underlying type, if known.</summary>
    public string? GetAssemblyName() => GetUnderlyingTypeDefOrRef() switch
    {
        TypeDefinition definition => definition.DeclaringModule?.Assembly?.Name,
        { } type => TypeNameBuilder.GetScopeAssembly(type)?.Name,
        _ => null,
    };

    /// <summary>The signature without custom modifiers and pinned markers at the top.</summary>
    public virtual TypeSignature StripModifiers() => this;

    public abstract TypeSignature InstantiateGenericTypes(GenericContext context);

    public abstract bool IsImportedInModule(ModuleDefinition module);

    public TypeSignature ImportWith(ReferenceImporter importer) => importer.ImportTypeSignature(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);

    public SzArrayTypeSignature MakeSzArrayType() => new(this);

    public ArrayTypeSignature MakeArrayType(int rank) => new(this, rank);

    public ByReferenceTypeSignature MakeByReferenceType() => new(this);

    public PointerTypeSignature MakePointerType() => new(this);

    public PinnedTypeSignature MakePinnedType() => new(this);

    public CustomModifierTypeSignature MakeModifierType(ITypeDefOrRef modifierType, bool isRequired) => new(modifierType, isRequired, this);

    internal GenericInstanceTypeSignature? GetUnderlyingGenericInstance() => StripModifiers() as GenericInstanceTypeSignature;

    /// <summary>The signature with its element type name, namespace and scope kept and no substitution.</summary>
    public static bool IsPrimitiveElementType(ElementType type) => type is >= ElementType.Boolean and <= ElementType.R8
        or ElementType.I or ElementType.U;
}
