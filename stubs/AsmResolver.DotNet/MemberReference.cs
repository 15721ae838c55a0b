// Stand-in for AsmResolver.DotNet (MemberReference): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A field or method referenced by parent, name and signature.</summary>
public partial class MemberReference : MetadataMember, ICustomAttributeType, IFieldDescriptor, IMethodDefOrRef
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public MemberReference(IMemberRefParent? parent, Utf8String? name, MemberSignature? signature)
        : base(new MetadataToken(TableIndex.MemberRef, 0))
    {
        Parent = parent;
        Name = name;
        Signature = signature;
    }

    public IMemberRefParent? Parent { get; set; }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public MemberSignature? Signature { get; set; }

    MethodSignature? IMethodDescriptor.Signature => Signature as MethodSignature;

    FieldSignature? IFieldDescriptor.Signature => Signature as FieldSignature;

    public bool IsMethod => Signature is MethodSignature;

    public bool IsField => Signature is FieldSignature;

    public ITypeDefOrRef? DeclaringType => Parent switch
    {
        ITypeDefOrRef type => type,
        MethodDefinition method => method.DeclaringType,
        _ => null,
    };

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    public ModuleDefinition? ContextModule => Parent?.ContextModule;

    public ModuleDefinition? Module => ContextModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public string FullName => Signature is FieldSignature fieldSignature
        ? TypeNameBuilder.GetFieldFullName(Name, DeclaringType, fieldSignature)
        : TypeNameBuilder.GetMethodFullName(Name, DeclaringType, Signature as MethodSignature, Array.Empty<string>());

    public override string ToString() => FullName;

    public IMemberDefinition? Resolve() => IsField ? ResolveField() : ResolveMethod();

    public MethodDefinition? ResolveMethod() => IsMethod ? ContextModule?.MetadataResolver.ResolveMethod(this) : null;

    public FieldDefinition? ResolveField() => IsField ? ContextModule?.MetadataResolver.ResolveField(this) : null;

    MethodDefinition? IMethodDescriptor.Resolve() => ResolveMethod();

    FieldDefinition? IFieldDescriptor.Resolve() => ResolveField();

    public bool IsImportedInModule(ModuleDefinition module) =>
        Parent is not null && Parent.IsImportedInModule(module) && (Signature?.IsImportedInModule(module) ?? true);

    public MemberReference ImportWith(ReferenceImporter importer) => importer.ImportMemberReference(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);
}
