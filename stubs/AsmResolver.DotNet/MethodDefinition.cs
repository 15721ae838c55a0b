// Stand-in for AsmResolver.DotNet (MethodDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class MethodDefinition : MetadataMember, IMethodDefOrRef, ICustomAttributeType, IMemberDefinition, IHasGenericParameters,
    IMemberRefParent, IOwnedCollectionElement<TypeDefinition>
{
    private readonly List<CustomAttribute> _customAttributes = new();
    private MethodSignature? _signature;
    private CilMethodBody? _body;

    public MethodDefinition(Utf8String? name, MethodAttributes attributes, MethodSignature? signature)
        : base(new MetadataToken(TableIndex.Method, 0))
    {
        Name = name;
        Attributes = attributes;
        ParameterDefinitions = new OwnedCollection<MethodDefinition, ParameterDefinition>(this);
        GenericParameters = new GenericParameterCollection(this);
        Parameters = new ParameterCollection(this);
        Signature = signature;
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public MethodAttributes Attributes { get; set; }

    public MethodImplAttributes ImplAttributes { get; set; }

    public MethodSignature? Signature
    {
        get => _signature;
        set
        {
            _signature = value;
            Parameters.PullUpdatesFromMethodSignature();
        }
    }

    public TypeDefinition? DeclaringType { get; private set; }

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    TypeDefinition? IOwnedCollectionElement<TypeDefinition>.Owner { get => DeclaringType; set => DeclaringType = value; }

    public ModuleDefinition? DeclaringModule => DeclaringType?.DeclaringModule;

    public ModuleDefinition? Module => DeclaringModule;

    public ModuleDefinition? ContextModule => DeclaringModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public ParameterCollection Parameters { get; }

    public IList<ParameterDefinition> ParameterDefinitions { get; }

    public IList<GenericParameter> GenericParameters { get; }

    public ImplementationMap? ImplementationMap { get; set; }

    /// <summary>The CIL body; setting it makes this method its owner.</summary>
    public CilMethodBody? CilMethodBody
    {
        get
        {
            if (_lazyBody is { } read)
            {
                _lazyBody = null;
                CilMethodBody = read();
            }

            return _body;
        }
        set
        {
            _lazyBody = null;
            if (_body is not null && _body.Owner == this) _body.Owner = null;
            _body = value;
            if (value is not null) value.Owner = this;
        }
    }

    /// <summary>A body read from a file is built when first asked for.</summary>
    private Func<CilMethodBody?>? _lazyBody;

    internal void SetLazyBody(Func<CilMethodBody?> read) => _lazyBody = read;

    public Code.MethodBody? MethodBody
    {
        get => CilMethodBody;
        set => CilMethodBody = (CilMethodBody?)value;
    }

    public bool HasMethodBody => _body is not null || _lazyBody is not null;

    public bool IsStatic
    {
        get => (Attributes & MethodAttributes.Static) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.Static : Attributes & ~MethodAttributes.Static;
    }

    public bool IsVirtual
    {
        get => (Attributes & MethodAttributes.Virtual) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.Virtual : Attributes & ~MethodAttributes.Virtual;
    }

    public bool IsAbstract
    {
        get => (Attributes & MethodAttributes.Abstract) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.Abstract : Attributes & ~MethodAttributes.Abstract;
    }

    public bool IsFinal
    {
        get => (Attributes & MethodAttributes.Final) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.Final : Attributes & ~MethodAttributes.Final;
    }

    public bool IsNewSlot
    {
        get => (Attributes & MethodAttributes.VtableLayoutMask) == MethodAttributes.NewSlot;
        set => Attributes = value ? (Attributes & ~MethodAttributes.VtableLayoutMask) | MethodAttributes.NewSlot : Attributes & ~MethodAttributes.VtableLayoutMask;
    }

    public bool IsHideBySig
    {
        get => (Attributes & MethodAttributes.HideBySig) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.HideBySig : Attributes & ~MethodAttributes.HideBySig;
    }

    public bool IsSpecialName
    {
        get => (Attributes & MethodAttributes.SpecialName) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.SpecialName : Attributes & ~MethodAttributes.SpecialName;
    }

    public bool IsRuntimeSpecialName
    {
        get => (Attributes & MethodAttributes.RuntimeSpecialName) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.RuntimeSpecialName : Attributes & ~MethodAttributes.RuntimeSpecialName;
    }

    public bool IsPInvokeImpl
    {
        get => (Attributes & MethodAttributes.PInvokeImpl) != 0;
        set => Attributes = value ? Attributes | MethodAttributes.PInvokeImpl : Attributes & ~MethodAttributes.PInvokeImpl;
    }

    public bool IsPublic
    {
        get => (Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public;
        set => Attributes = value ? (Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Public : Attributes & ~MethodAttributes.MemberAccessMask;
    }

    public bool IsPrivate
    {
        get => (Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Private;
        set => Attributes = value ? (Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Private : Attributes & ~MethodAttributes.MemberAccessMask;
    }

    public bool IsAssembly
    {
        get => (Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Assembly;
        set => Attributes = value ? (Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Assembly : Attributes & ~MethodAttributes.MemberAccessMask;
    }

    public bool IsFamily
    {
        get => (Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Family;
        set => Attributes = value ? (Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Family : Attributes & ~MethodAttributes.MemberAccessMask;
    }

    public bool IsInternalCall
    {
        get => (ImplAttributes & MethodImplAttributes.InternalCall) != 0;
        set => ImplAttributes = value ? ImplAttributes | MethodImplAttributes.InternalCall : ImplAttributes & ~MethodImplAttributes.InternalCall;
    }

    public bool IsRuntime
    {
        get => (ImplAttributes & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Runtime;
        set => ImplAttributes = value ? (ImplAttributes & ~MethodImplAttributes.CodeTypeMask) | MethodImplAttributes.Runtime : ImplAttributes & ~MethodImplAttributes.CodeTypeMask;
    }

    public bool IsNative
    {
        get => (ImplAttributes & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Native;
        set => ImplAttributes = value ? (ImplAttributes & ~MethodImplAttributes.CodeTypeMask) | MethodImplAttributes.Native : ImplAttributes & ~MethodImplAttributes.CodeTypeMask;
    }

    public bool IsConstructor => IsRuntimeSpecialName && (Name == ".ctor" || Name == ".cctor");

    public bool IsGetMethod => DeclaringType?.Properties.Any(property => property.GetMethod == this) ?? false;

    public bool IsSetMethod => DeclaringType?.Properties.Any(property => property.SetMethod == this) ?? false;

    public bool HasGenericParameters => GenericParameters.Count > 0;

    public string FullName => TypeNameBuilder.GetMethodFullName(Name, DeclaringType, Signature,
        GenericParameters.Select(parameter => (string?)parameter.Name ?? string.Empty).ToArray());

    public override string ToString() => FullName;

    public MethodDefinition Resolve() => this;

    IMemberDefinition IMemberDescriptor.Resolve() => this;

    MethodDefinition IMethodDescriptor.Resolve() => this;

    public bool IsImportedInModule(ModuleDefinition module) => DeclaringModule == module;

    public IMethodDefOrRef ImportWith(ReferenceImporter importer) => (IMethodDefOrRef)importer.ImportMethod(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);

    public MethodSpecification MakeGenericInstanceMethod(params TypeSignature[] typeArguments) =>
        new(this, new GenericInstanceMethodSignature(typeArguments));
}
