// Stand-in for AsmResolver.DotNet (ReferenceImporter): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Reflection;
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

/// <summary>Turns types and members of other modules (or of reflection) into references owned by one module.</summary>
public partial class ReferenceImporter
{
    public ReferenceImporter(ModuleDefinition module) => TargetModule = module;

    public ModuleDefinition TargetModule { get; }

    public ModuleDefinition Module => TargetModule;

    // ---- scopes ----

    public virtual AssemblyReference ImportScope(AssemblyDescriptor assembly)
    {
        if (assembly is AssemblyReference own && own.Module == TargetModule) return own;
        var existing = TargetModule.AssemblyReferences.FirstOrDefault(reference =>
            SignatureComparer.Default.Equals(reference, assembly) && reference.Name == assembly.Name);
        if (existing is not null) return existing;
        var created = new AssemblyReference(assembly);
        TargetModule.AssemblyReferences.Add(created);
        return created;
    }

    private IResolutionScope? ImportResolutionScope(IResolutionScope? scope, ITypeDescriptor forType) => scope switch
    {
        null => null,
        AssemblyDescriptor assembly => ImportScope(assembly),
        ITypeDefOrRef declaring => AsScope(ImportType(declaring)),
        ModuleDefinition module when module == TargetModule => module,
        ModuleDefinition module => module.Assembly is { } assembly ? ImportScope(assembly) : module,
        ModuleReference moduleReference => moduleReference,
        _ => scope,
    };

    // ---- types ----

    /// <summary>A declaring type as the scope of a nested type reference (a definition is named by a reference).</summary>
    private IResolutionScope AsScope(ITypeDefOrRef declaring) => declaring as IResolutionScope
        ?? new TypeReference(TargetModule, declaring.DeclaringType is { } outer ? AsScope(outer) : ScopeOf(declaring), declaring.Namespace, declaring.Name);

    private IResolutionScope? ScopeOf(ITypeDefOrRef type) =>
        type is TypeDefinition { DeclaringModule: { } module } && module != TargetModule && module.Assembly is { } assembly
            ? ImportScope(assembly)
            : type.Scope;

    public virtual ITypeDefOrRef ImportType(ITypeDefOrRef type)
    {
        if (type.IsImportedInModule(TargetModule)) return type;
        switch (type)
        {
            // For a top-level type that no module holds, AsmResolver's importer throws an
            // ArgumentException; this stub hands the type back unchanged instead.
            case TypeDefinition { DeclaringModule: null } unattached:
                // A type not yet added to any module can only be named by itself (it joins the target later).
                return unattached;
            case TypeDefinition definition:
            {
                IResolutionScope? scope = definition.DeclaringType is { } declaring
                    ? AsScope(ImportType(declaring))
                    : definition.DeclaringModule?.Assembly is { } assembly ? ImportScope(assembly) : null;
                return new TypeReference(TargetModule, scope, definition.Namespace, definition.Name) { IsValueType = definition.IsValueType };
            }
            case TypeReference reference:
                return new TypeReference(TargetModule, ImportResolutionScope(reference.Scope, reference), reference.Namespace, reference.Name)
                {
                    KnownValueType = reference.KnownValueType,
                };
            case TypeSpecification specification:
                return new TypeSpecification(specification.Signature is null ? null : ImportTypeSignature(specification.Signature));
            default:
                throw new NotSupportedException($"Cannot import a {type.GetType().Name}.");
        }
    }

    public ITypeDefOrRef ImportType(TypeDefinition type) => ImportType((ITypeDefOrRef)type);

    public ITypeDefOrRef ImportType(TypeReference type) => ImportType((ITypeDefOrRef)type);

    public ITypeDefOrRef ImportType(TypeSpecification type) => ImportType((ITypeDefOrRef)type);

    /// <summary>Imports a reflection type; a generic type definition comes back as its open reference.</summary>
    public ITypeDefOrRef ImportType(Type type)
    {
        if (type.IsGenericType && !type.IsGenericTypeDefinition || type.HasElementType || type.IsGenericParameter)
            return ImportTypeSignature(type).ToTypeDefOrRef();
        var corLib = TargetModule.CorLibTypeFactory.FromName(type.Namespace, type.Name);
        if (corLib is not null && type.Assembly == typeof(object).Assembly && type.DeclaringType is null) return corLib.Type;
        IResolutionScope scope = type.DeclaringType is { } declaring ? AsScope(ImportType(declaring)) : ImportReflectionAssembly(type.Assembly);
        return new TypeReference(TargetModule, scope, type.DeclaringType is null ? type.Namespace : null, type.Name) { IsValueType = type.IsValueType };
    }

    private AssemblyReference ImportReflectionAssembly(Assembly assembly)
    {
        // Corlib types keep their real assembly (System.Private.CoreLib): a facade such as System.Runtime
        // forwards only part of them.
        var name = assembly.GetName();
        var token = name.GetPublicKeyToken();
        return ImportScope(new AssemblyReference(name.Name, name.Version ?? new Version(0, 0, 0, 0), false, token is { Length: > 0 } ? token : null)
        {
            Culture = string.IsNullOrEmpty(name.CultureName) ? null : name.CultureName,
        });
    }

    public virtual TypeSignature ImportTypeSignature(TypeSignature type)
    {
        switch (type)
        {
            case CorLibTypeSignature corLib:
                return TargetModule.CorLibTypeFactory.FromElementType(corLib.ElementType)!;
            case TypeDefOrRefSignature named:
                var importedNamed = ImportType(named.Type);
                return ReferenceEquals(importedNamed, named.Type)
                    ? named
                    : (TypeSignature?)TargetModule.CorLibTypeFactory.FromType(importedNamed) ?? new TypeDefOrRefSignature(importedNamed, named.IsValueType);
            case GenericInstanceTypeSignature instance:
                return new GenericInstanceTypeSignature(ImportType(instance.GenericType), instance.IsValueType,
                    instance.TypeArguments.Select(ImportTypeSignature));
            case SzArrayTypeSignature array:
                return new SzArrayTypeSignature(ImportTypeSignature(array.BaseType));
            case ArrayTypeSignature array:
                return new ArrayTypeSignature(ImportTypeSignature(array.BaseType), array.Dimensions.ToArray());
            case ByReferenceTypeSignature byRef:
                return new ByReferenceTypeSignature(ImportTypeSignature(byRef.BaseType));
            case PointerTypeSignature pointer:
                return new PointerTypeSignature(ImportTypeSignature(pointer.BaseType));
            case PinnedTypeSignature pinned:
                return new PinnedTypeSignature(ImportTypeSignature(pinned.BaseType));
            case BoxedTypeSignature boxed:
                return new BoxedTypeSignature(ImportTypeSignature(boxed.BaseType));
            case CustomModifierTypeSignature modifier:
                return new CustomModifierTypeSignature(ImportType(modifier.ModifierType), modifier.IsRequired, ImportTypeSignature(modifier.BaseType));
            case FunctionPointerTypeSignature pointer:
                return new FunctionPointerTypeSignature(ImportMethodSignature(pointer.Signature));
            case GenericParameterSignature parameter:
                return new GenericParameterSignature(TargetModule, parameter.ParameterType, parameter.Index);
            default:
                return type;
        }
    }

    /// <summary>Imports a reflection type as a signature (primitives become corlib signatures).</summary>
    public TypeSignature ImportTypeSignature(Type type)
    {
        if (type.IsGenericParameter)
            return new GenericParameterSignature(TargetModule,
                type.DeclaringMethod is not null ? GenericParameterType.Method : GenericParameterType.Type, type.GenericParameterPosition);
        if (type.IsByRef) return new ByReferenceTypeSignature(ImportTypeSignature(type.GetElementType()!));
        if (type.IsPointer) return new PointerTypeSignature(ImportTypeSignature(type.GetElementType()!));
        if (type.IsSZArray) return new SzArrayTypeSignature(ImportTypeSignature(type.GetElementType()!));
        if (type.IsArray) return new ArrayTypeSignature(ImportTypeSignature(type.GetElementType()!), type.GetArrayRank());
        if (type.IsGenericType && !type.IsGenericTypeDefinition)
            return new GenericInstanceTypeSignature(ImportType(type.GetGenericTypeDefinition()), type.IsValueType,
                type.GetGenericArguments().Select(ImportTypeSignature));
        if (type.Assembly == typeof(object).Assembly && type.DeclaringType is null
            && TargetModule.CorLibTypeFactory.FromName(type.Namespace, type.Name) is { } corLib)
            return corLib;
        return new TypeDefOrRefSignature(ImportType(type), type.IsValueType);
    }

    // ---- signatures ----

    public MethodSignature ImportMethodSignature(MethodSignature signature)
    {
        var result = new MethodSignature(signature.Attributes, ImportTypeSignature(signature.ReturnType),
            signature.ParameterTypes.Select(ImportTypeSignature))
        {
            GenericParameterCount = signature.GenericParameterCount,
            IncludeSentinel = signature.IncludeSentinel,
        };
        foreach (var type in signature.SentinelParameterTypes) result.SentinelParameterTypes.Add(ImportTypeSignature(type));
        return result;
    }

    public FieldSignature ImportFieldSignature(FieldSignature signature) => new(signature.Attributes, ImportTypeSignature(signature.FieldType));

    public PropertySignature ImportPropertySignature(PropertySignature signature) =>
        new(signature.Attributes, ImportTypeSignature(signature.ReturnType), signature.ParameterTypes.Select(ImportTypeSignature));

    private MemberSignature? ImportMemberSignature(MemberSignature? signature) => signature switch
    {
        MethodSignature method => ImportMethodSignature(method),
        FieldSignature field => ImportFieldSignature(field),
        PropertySignature property => ImportPropertySignature(property),
        _ => signature,
    };

    // ---- members ----

    public virtual IMethodDescriptor ImportMethod(IMethodDescriptor method)
    {
        if (method.IsImportedInModule(TargetModule)) return method;
        switch (method)
        {
            case MethodDefinition definition:
                if (definition.DeclaringType is null) throw new ArgumentException("The method is not added to a type.");
                return new MemberReference(ImportType(definition.DeclaringType), definition.Name,
                    definition.Signature is null ? null : ImportMethodSignature(definition.Signature));
            case MemberReference reference:
                return ImportMemberReference(reference);
            case MethodSpecification specification:
                return new MethodSpecification((IMethodDefOrRef?)(specification.Method is null ? null : ImportMethod(specification.Method)),
                    specification.Signature is null ? null : new GenericInstanceMethodSignature(specification.Signature.TypeArguments.Select(ImportTypeSignature)));
            default:
                throw new NotSupportedException($"Cannot import a {method.GetType().Name}.");
        }
    }

    public IMethodDefOrRef ImportMethod(MethodDefinition method) => (IMethodDefOrRef)ImportMethod((IMethodDescriptor)method);

    public IMethodDefOrRef ImportMethod(MemberReference method) => (IMethodDefOrRef)ImportMethod((IMethodDescriptor)method);

    public MethodSpecification ImportMethod(MethodSpecification method) => (MethodSpecification)ImportMethod((IMethodDescriptor)method);

    public virtual MemberReference ImportMemberReference(MemberReference reference)
    {
        if (reference.IsImportedInModule(TargetModule)) return reference;
        IMemberRefParent? parent = reference.Parent switch
        {
            ITypeDefOrRef type => ImportType(type),
            MethodDefinition method => method.DeclaringModule == TargetModule ? method : (IMemberRefParent)ImportMethod(method),
            { } other => other,
            null => null,
        };
        return new MemberReference(parent, reference.Name, ImportMemberSignature(reference.Signature));
    }

    public virtual IFieldDescriptor ImportField(IFieldDescriptor field)
    {
        if (field.IsImportedInModule(TargetModule)) return field;
        switch (field)
        {
            case FieldDefinition definition:
                if (definition.DeclaringType is null) throw new ArgumentException("The field is not added to a type.");
                return new MemberReference(ImportType(definition.DeclaringType), definition.Name,
                    definition.Signature is null ? null : ImportFieldSignature(definition.Signature));
            case MemberReference reference:
                return ImportMemberReference(reference);
            default:
                throw new NotSupportedException($"Cannot import a {field.GetType().Name}.");
        }
    }

    public IFieldDescriptor ImportField(FieldDefinition field) => ImportField((IFieldDescriptor)field);

    /// <summary>Imports a reflection method or constructor (of a constructed type: with the open signature).</summary>
    public IMethodDescriptor ImportMethod(MethodBase method)
    {
        if (method is MethodInfo { IsGenericMethod: true, IsGenericMethodDefinition: false } instance)
        {
            var open = (IMethodDefOrRef)ImportMethod(instance.GetGenericMethodDefinition());
            return new MethodSpecification(open, new GenericInstanceMethodSignature(instance.GetGenericArguments().Select(ImportTypeSignature)));
        }

        var declaringType = method.DeclaringType ?? throw new ArgumentException("The method has no declaring type.");
        var definitionMethod = method;
        if (declaringType.IsGenericType && !declaringType.IsGenericTypeDefinition)
        {
            var openType = declaringType.GetGenericTypeDefinition();
            definitionMethod = openType.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .OfType<MethodBase>().First(candidate => candidate.MetadataToken == method.MetadataToken);
        }

        var returnType = definitionMethod is MethodInfo info ? ImportTypeSignature(info.ReturnType) : TargetModule.CorLibTypeFactory.Void;
        var attributes = definitionMethod.IsStatic ? CallingConventionAttributes.Default : CallingConventionAttributes.HasThis;
        var genericCount = definitionMethod.IsGenericMethodDefinition ? definitionMethod.GetGenericArguments().Length : 0;
        if (genericCount > 0) attributes |= CallingConventionAttributes.Generic;
        if ((definitionMethod.CallingConvention & CallingConventions.VarArgs) != 0) attributes |= CallingConventionAttributes.VarArg;
        var signature = new MethodSignature(attributes, returnType,
            definitionMethod.GetParameters().Select(parameter => ImportTypeSignature(parameter.ParameterType)))
        {
            GenericParameterCount = genericCount,
        };
        return new MemberReference(ImportType(declaringType), method.Name, signature);
    }

    /// <summary>Imports a reflection constructor; a constructor is never generic, so this is a member reference.</summary>
    public ICustomAttributeType ImportMethod(ConstructorInfo constructor) => (ICustomAttributeType)ImportMethod((MethodBase)constructor);

    public IFieldDescriptor ImportField(FieldInfo field)
    {
        var declaringType = field.DeclaringType ?? throw new ArgumentException("The field has no declaring type.");
        var definitionField = field;
        if (declaringType.IsGenericType && !declaringType.IsGenericTypeDefinition)
            definitionField = declaringType.GetGenericTypeDefinition().GetField(field.Name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!;
        return new MemberReference(ImportType(declaringType), field.Name, new FieldSignature(ImportTypeSignature(definitionField.FieldType)));
    }
}
