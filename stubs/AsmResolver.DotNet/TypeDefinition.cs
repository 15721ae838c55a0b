// Stand-in for AsmResolver.DotNet (TypeDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A type defined in a module, with its members.</summary>
public partial class TypeDefinition : MetadataMember, ITypeDefOrRef, IMemberDefinition, IHasGenericParameters,
    IOwnedCollectionElement<ModuleDefinition>, IOwnedCollectionElement<TypeDefinition>
{
    private ModuleDefinition? _module;
    private TypeDefinition? _declaringType;
    private readonly List<CustomAttribute> _customAttributes = new();

    public TypeDefinition(Utf8String? ns, Utf8String? name, TypeAttributes attributes) : this(ns, name, attributes, null)
    {
    }

    public TypeDefinition(Utf8String? ns, Utf8String? name, TypeAttributes attributes, ITypeDefOrRef? baseType)
        : base(new MetadataToken(TableIndex.TypeDef, 0))
    {
        Namespace = ns;
        Name = name;
        Attributes = attributes;
        BaseType = baseType;
        NestedTypes = new OwnedCollection<TypeDefinition, TypeDefinition>(this);
        Fields = new OwnedCollection<TypeDefinition, FieldDefinition>(this);
        Methods = new OwnedCollection<TypeDefinition, MethodDefinition>(this);
        Properties = new OwnedCollection<TypeDefinition, PropertyDefinition>(this);
        Events = new OwnedCollection<TypeDefinition, EventDefinition>(this);
        GenericParameters = new GenericParameterCollection(this);
        Interfaces = new OwnedCollection<TypeDefinition, InterfaceImplementation>(this);
        MethodImplementations = new List<MethodImplementation>();
    }

    public Utf8String? Namespace { get; set; }

    string? ITypeDescriptor.Namespace => Namespace;

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public TypeAttributes Attributes { get; set; }

    public ITypeDefOrRef? BaseType { get; set; }

    public ClassLayout? ClassLayout { get; set; }

    public IList<TypeDefinition> NestedTypes { get; }

    public IList<FieldDefinition> Fields { get; }

    public IList<MethodDefinition> Methods { get; }

    public IList<PropertyDefinition> Properties { get; }

    public IList<EventDefinition> Events { get; }

    public IList<GenericParameter> GenericParameters { get; }

    public IList<InterfaceImplementation> Interfaces { get; }

    public IList<MethodImplementation> MethodImplementations { get; }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public bool HasGenericParameters => GenericParameters.Count > 0;

    public TypeDefinition? DeclaringType => _declaringType;

    ITypeDefOrRef? ITypeDefOrRef.DeclaringType => _declaringType;

    ITypeDescriptor? IMemberDescriptor.DeclaringType => _declaringType;

    TypeDefinition? IOwnedCollectionElement<TypeDefinition>.Owner { get => _declaringType; set => _declaringType = value; }

    ModuleDefinition? IOwnedCollectionElement<ModuleDefinition>.Owner { get => _module; set => _module = value; }

    /// <summary>The module of the type, through its declaring types for a nested one.</summary>
    public ModuleDefinition? DeclaringModule => _declaringType?.DeclaringModule ?? _module;

    public ModuleDefinition? Module => DeclaringModule;

    public ModuleDefinition? ContextModule => DeclaringModule;

    public IResolutionScope? Scope => DeclaringModule;

    public string FullName => TypeNameBuilder.GetFullName(this);

    public override string ToString() => FullName;

    public bool IsNested => _declaringType is not null;

    public bool IsModuleType => _declaringType is null && Name == "<Module>" && Utf8String.IsNullOrEmpty(Namespace);

    public bool IsInterface
    {
        get => (Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.Interface;
        set => Attributes = value ? (Attributes & ~TypeAttributes.ClassSemanticsMask) | TypeAttributes.Interface : Attributes & ~TypeAttributes.ClassSemanticsMask;
    }

    public bool IsClass => !IsInterface;

    public bool IsAbstract
    {
        get => (Attributes & TypeAttributes.Abstract) != 0;
        set => Attributes = value ? Attributes | TypeAttributes.Abstract : Attributes & ~TypeAttributes.Abstract;
    }

    public bool IsSealed
    {
        get => (Attributes & TypeAttributes.Sealed) != 0;
        set => Attributes = value ? Attributes | TypeAttributes.Sealed : Attributes & ~TypeAttributes.Sealed;
    }

    public bool IsPublic
    {
        get => (Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.Public;
        set => Attributes = value ? (Attributes & ~TypeAttributes.VisibilityMask) | TypeAttributes.Public : Attributes & ~TypeAttributes.VisibilityMask;
    }

    public bool IsNotPublic
    {
        get => (Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.NotPublic;
        set => Attributes = value ? (Attributes & ~TypeAttributes.VisibilityMask) | TypeAttributes.NotPublic : Attributes & ~TypeAttributes.VisibilityMask;
    }

    public bool IsNestedPublic
    {
        get => (Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.NestedPublic;
        set => Attributes = value ? (Attributes & ~TypeAttributes.VisibilityMask) | TypeAttributes.NestedPublic : Attributes & ~TypeAttributes.VisibilityMask;
    }

    public bool IsNestedPrivate
    {
        get => (Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.NestedPrivate;
        set => Attributes = value ? (Attributes & ~TypeAttributes.VisibilityMask) | TypeAttributes.NestedPrivate : Attributes & ~TypeAttributes.VisibilityMask;
    }

    public bool IsNestedAssembly
    {
        get => (Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.NestedAssembly;
        set => Attributes = value ? (Attributes & ~TypeAttributes.VisibilityMask) | TypeAttributes.NestedAssembly : Attributes & ~TypeAttributes.VisibilityMask;
    }

    public bool IsNestedFamily
    {
        get => (Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.NestedFamily;
        set => Attributes = value ? (Attributes & ~TypeAttributes.VisibilityMask) | TypeAttributes.NestedFamily : Attributes & ~TypeAttributes.VisibilityMask;
    }

    public bool IsAutoLayout
    {
        get => (Attributes & TypeAttributes.LayoutMask) == TypeAttributes.AutoLayout;
        set => Attributes = value ? (Attributes & ~TypeAttributes.LayoutMask) | TypeAttributes.AutoLayout : Attributes & ~TypeAttributes.LayoutMask;
    }

    public bool IsSequentialLayout
    {
        get => (Attributes & TypeAttributes.LayoutMask) == TypeAttributes.SequentialLayout;
        set => Attributes = value ? (Attributes & ~TypeAttributes.LayoutMask) | TypeAttributes.SequentialLayout : Attributes & ~TypeAttributes.LayoutMask;
    }

    public bool IsExplicitLayout
    {
        get => (Attributes & TypeAttributes.LayoutMask) == TypeAttributes.ExplicitLayout;
        set => Attributes = value ? (Attributes & ~TypeAttributes.LayoutMask) | TypeAttributes.ExplicitLayout : Attributes & ~TypeAttributes.LayoutMask;
    }

    public bool IsSpecialName
    {
        get => (Attributes & TypeAttributes.SpecialName) != 0;
        set => Attributes = value ? Attributes | TypeAttributes.SpecialName : Attributes & ~TypeAttributes.SpecialName;
    }

    public bool IsRuntimeSpecialName
    {
        get => (Attributes & TypeAttributes.RuntimeSpecialName) != 0;
        set => Attributes = value ? Attributes | TypeAttributes.RuntimeSpecialName : Attributes & ~TypeAttributes.RuntimeSpecialName;
    }

    public bool IsBeforeFieldInit
    {
        get => (Attributes & TypeAttributes.BeforeFieldInit) != 0;
        set => Attributes = value ? Attributes | TypeAttributes.BeforeFieldInit : Attributes & ~TypeAttributes.BeforeFieldInit;
    }

    public bool IsEnum => BaseType is { } baseType && baseType.IsTypeOf("System", "Enum");

    public bool IsValueType => BaseType is { } baseType
        && (baseType.IsTypeOf("System", "Enum") || (baseType.IsTypeOf("System", "ValueType") && !this.IsTypeOf("System", "Enum")));

    public bool IsDelegate => BaseType is { } baseType && baseType.IsTypeOf("System", "MulticastDelegate");

    public bool IsStatic => IsAbstract && IsSealed;

    public bool IsByRefLike => CustomAttributes.Any(attribute =>
        attribute.Constructor?.DeclaringType is { } type && type.IsTypeOf("System.Runtime.CompilerServices", "IsByRefLikeAttribute"));

    public TypeDefinition Resolve() => this;

    IMemberDefinition IMemberDescriptor.Resolve() => this;

    TypeDefinition ITypeDescriptor.Resolve() => this;

    public ITypeDefOrRef ToTypeDefOrRef() => this;

    public TypeSignature ToTypeSignature() =>
        (TypeSignature?)DeclaringModule?.CorLibTypeFactory.FromType(this) ?? new TypeDefOrRefSignature(this, IsValueType);

    public bool IsImportedInModule(ModuleDefinition module) => DeclaringModule == module;

    public ITypeDefOrRef ImportWith(ReferenceImporter importer) => importer.ImportType(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);

    public MethodDefinition? GetStaticConstructor() =>
        Methods.FirstOrDefault(method => method.IsConstructor && method.IsStatic);

    public MethodDefinition GetOrCreateStaticConstructor()
    {
        var existing = GetStaticConstructor();
        if (existing is not null) return existing;
        var module = DeclaringModule ?? throw new InvalidOperationException("The type is not added to a module.");
        var constructor = new MethodDefinition(".cctor",
            MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName,
            MethodSignature.CreateStatic(module.CorLibTypeFactory.Void));
        constructor.CilMethodBody = new Code.Cil.CilMethodBody();
        constructor.CilMethodBody.Instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ret);
        Methods.Add(constructor);
        return constructor;
    }

    /// <summary>The instance constructor whose parameter types match, if any.</summary>
    public MethodDefinition? GetConstructor(params TypeSignature[] parameterTypes) => GetConstructor(SignatureComparer.Default, parameterTypes);

    public MethodDefinition? GetConstructor(SignatureComparer comparer, params TypeSignature[] parameterTypes) =>
        Methods.FirstOrDefault(method => method.IsConstructor && !method.IsStatic && method.Signature is { } signature
            && signature.ParameterTypes.Count == parameterTypes.Length
            && signature.ParameterTypes.Zip(parameterTypes).All(pair => comparer.Equals(pair.First, pair.Second)));

    public IEnumerable<MethodDefinition> GetConstructors() => Methods.Where(method => method.IsConstructor && !method.IsStatic);

    /// <summary>The underlying type of an enum (its one instance field).</summary>
    public TypeSignature? GetEnumUnderlyingType() =>
        IsEnum ? Fields.FirstOrDefault(field => !field.IsStatic)?.Signature?.FieldType : null;

    /// <summary>Whether this type derives from, or implements, the named type (through resolution).</summary>
    public bool IsSubtypeOf(string? ns, string name)
    {
        var visited = new HashSet<TypeDefinition>();
        var pending = new Stack<TypeDefinition>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            var type = pending.Pop();
            if (!visited.Add(type)) continue;
            foreach (var parent in type.Interfaces.Select(item => item.Interface).Append(type.BaseType))
            {
                if (parent is null) continue;
                if (parent.IsTypeOf(ns, name)) return true;
                var resolved = parent.Resolve();
                if (resolved is not null) pending.Push(resolved);
            }
        }

        return false;
    }

    public IEnumerable<TypeDefinition> GetAllNestedTypes() => NestedTypes.SelectMany(type => type.GetAllNestedTypes().Prepend(type));
}
