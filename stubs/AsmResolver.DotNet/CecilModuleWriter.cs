// Stand-in for AsmResolver.DotNet (writing): turns the model into a Mono.Cecil module and writes it.
using BindingFlags = System.Reflection.BindingFlags;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.IO;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Mono.Cecil.Rocks;
using C = Mono.Cecil;
using CC = Mono.Cecil.Cil;

namespace AsmResolver.DotNet;

/// <summary>Builds a Mono.Cecil module from the model (types first, then members, then bodies) and writes it.</summary>
internal sealed partial class CecilModuleWriter
{
    private static readonly Dictionary<ushort, CC.OpCode> OpCodes = typeof(CC.OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => (CC.OpCode)field.GetValue(null)!)
        .ToDictionary(code => (ushort)code.Value);

    private readonly ModuleDefinition _module;
    private readonly C.ModuleDefinition _target;
    private readonly Dictionary<object, object> _map = new(ReferenceEqualityComparer.Instance);
    private readonly C.TypeReference _typeParameterOwner;
    private readonly C.MethodReference _methodParameterOwner;
    private readonly CecilEnumResolver _enums;

    private CecilModuleWriter(ModuleDefinition module, C.ModuleDefinition target, CecilEnumResolver enums)
    {
        _module = module;
        _target = target;
        _enums = enums;
        // Signatures name generic parameters by kind and position only; these owners supply parameters by position.
        _typeParameterOwner = new C.TypeReference(string.Empty, "<>GenericOwner", target, target);
        _methodParameterOwner = new C.MethodReference("<>GenericOwner", _typeParameterOwner, _typeParameterOwner);
    }

    internal static void Write(ModuleDefinition module, Stream stream)
    {
        var assembly = module.Assembly;
        var info = module.CecilInfo;
        using var resolver = new C.DefaultAssemblyResolver();
        foreach (var directory in SearchDirectories(module)) resolver.AddSearchDirectory(directory);
        var enums = new CecilEnumResolver(resolver);
        // When CecilInfo is missing the machine is always I386 here, while AsmResolver writes the
        // module's own MachineType.
        var parameters = new C.ModuleParameters
        {
            MetadataResolver = enums,
            Kind = info?.Kind ?? C.ModuleKind.Dll,
            // A precompiled image may carry an OS-specific machine value; IL keeps only the plain ones.
            Architecture = info is not null && Enum.IsDefined(info.Architecture) ? info.Architecture : C.TargetArchitecture.I386,
            AssemblyResolver = resolver,
            Runtime = C.TargetRuntime.Net_4_0,
        };
        var name = new C.AssemblyNameDefinition(assembly?.Name ?? Path.GetFileNameWithoutExtension(module.Name ?? "module"),
            assembly?.Version ?? new Version(0, 0, 0, 0));
        if (assembly is not null)
        {
            name.Culture = assembly.Culture ?? string.Empty;
            name.PublicKey = assembly.PublicKey ?? Array.Empty<byte>();
            name.HashAlgorithm = (C.AssemblyHashAlgorithm)assembly.HashAlgorithm;
            name.Attributes = (C.AssemblyAttributes)(assembly.Attributes & ~AssemblyAttributes.PublicKey);
            if (assembly.PublicKey is { Length: > 0 }) name.Attributes |= C.AssemblyAttributes.PublicKey;
        }

        using var targetAssembly = C.AssemblyDefinition.CreateAssembly(name, module.Name ?? name.Name + ".dll", parameters);
        var target = targetAssembly.MainModule;
        target.Mvid = module.Mvid;
        target.RuntimeVersion = module.RuntimeVersion;
        // The written module is IL only: precompiled native code and a strong-name signature do not survive the rewrite.
        target.Attributes = ((info?.Attributes ?? 0) | C.ModuleAttributes.ILOnly) & ~(C.ModuleAttributes.ILLibrary | C.ModuleAttributes.StrongNameSigned);
        target.Characteristics = info?.Characteristics ?? (C.ModuleCharacteristics.DynamicBase | C.ModuleCharacteristics.NoSEH
            | C.ModuleCharacteristics.NXCompat | C.ModuleCharacteristics.TerminalServerAware);
        new CecilModuleWriter(module, target, enums).Build(assembly);
        targetAssembly.Write(stream);
    }

    private static IEnumerable<string> SearchDirectories(ModuleDefinition module)
    {
        if (module.FilePath is { } path && Path.GetDirectoryName(path) is { Length: > 0 } directory) yield return directory;
        yield return Path.GetDirectoryName(typeof(object).Assembly.Location)!;
    }

    private void Build(AssemblyDefinition? assembly)
    {
        // References first, in the model's order, so that the corlib Cecil's type system picks is the module's own.
        foreach (var reference in _module.AssemblyReferences) ConvertAssemblyReference(reference);
        var types = _module.GetAllTypes().ToList();
        foreach (var type in _module.TopLevelTypes) CreateTypeShell(type, null);
        foreach (var type in types) CreateMemberShells(type);
        foreach (var type in types) FillType(type);
        if (assembly is not null) WriteAttributes(assembly, _target.Assembly);
        WriteAttributes(_module, _target);
        // Only entries whose implementation is an assembly reference are written, so entries
        // pointing at a file or nested in another exported type are dropped; AsmResolver writes
        // every entry of ExportedTypes.
        foreach (var exported in _module.ExportedTypes)
        {
            if (exported.Implementation is AssemblyReference implementation)
                _target.ExportedTypes.Add(new C.ExportedType(exported.Namespace, exported.Name, _target, ConvertAssemblyReference(implementation))
                {
                    Attributes = (C.TypeAttributes)exported.Attributes,
                });
        }

        if (_module.CecilInfo is { } info)
        {
            // Resources come only from CecilInfo and are all written as embedded; AsmResolver
            // writes the module's own Resources list, linked entries included.
            foreach (var resource in info.Resources)
                _target.Resources.Add(new C.EmbeddedResource(resource.Name, (C.ManifestResourceAttributes)resource.Attributes, resource.Data));
            // The entry point is taken only from CecilInfo and is set only when it maps to a
            // method written here; AsmResolver writes the module's ManagedEntryPoint.
            if (info.EntryPoint is { } entryPoint && _map.TryGetValue(entryPoint, out var mapped)) _target.EntryPoint = (C.MethodDefinition)mapped;
        }
    }

    // ---- scopes ----

    private C.AssemblyNameReference ConvertAssemblyReference(AssemblyDescriptor reference)
    {
        if (_map.TryGetValue(reference, out var known)) return (C.AssemblyNameReference)known;
        var existing = _target.AssemblyReferences.FirstOrDefault(candidate =>
            candidate.Name == reference.Name && candidate.Version == reference.Version && candidate.Culture == (reference.Culture?.Value ?? string.Empty));
        if (existing is null)
        {
            existing = new C.AssemblyNameReference(reference.Name, reference.Version)
            {
                Culture = reference.Culture ?? string.Empty,
                Attributes = (C.AssemblyAttributes)(reference.Attributes & ~AssemblyAttributes.PublicKey),
            };
            if (reference is AssemblyReference { HasPublicKey: true, PublicKeyOrToken: { Length: > 0 } key })
                existing.PublicKey = key;
            else if (reference.GetPublicKeyToken() is { Length: > 0 } token)
                existing.PublicKeyToken = token;
            _target.AssemblyReferences.Add(existing);
        }

        _map[reference] = existing;
        return existing;
    }

    private C.ModuleReference ConvertModuleReference(ModuleReference reference)
    {
        if (_map.TryGetValue(reference, out var known)) return (C.ModuleReference)known;
        var existing = _target.ModuleReferences.FirstOrDefault(candidate => candidate.Name == reference.Name);
        if (existing is null)
        {
            existing = new C.ModuleReference(reference.Name);
            _target.ModuleReferences.Add(existing);
        }

        _map[reference] = existing;
        return existing;
    }

    private C.IMetadataScope ConvertScope(IResolutionScope? scope) => scope switch
    {
        AssemblyDescriptor assembly when _module.Assembly is { } own && ReferenceEquals(assembly, own) => _target,
        AssemblyDescriptor assembly => ConvertAssemblyReference(assembly),
        ModuleDefinition module when module == _module => _target,
        ModuleDefinition { Assembly: { } assembly } => ConvertAssemblyReference(assembly),
        ModuleReference reference => ConvertModuleReference(reference),
        _ => _target,
    };

    // ---- types ----

    private void CreateTypeShell(TypeDefinition type, C.TypeDefinition? declaring)
    {
        C.TypeDefinition converted;
        if (declaring is null && type.IsModuleType && _target.Types.FirstOrDefault(existing => existing.Name == "<Module>") is { } moduleType)
        {
            converted = moduleType;
            converted.Attributes = (C.TypeAttributes)type.Attributes;
        }
        else
        {
            converted = new C.TypeDefinition(type.Namespace ?? string.Empty, type.Name, (C.TypeAttributes)type.Attributes);
            if (declaring is null) _target.Types.Add(converted);
            else declaring.NestedTypes.Add(converted);
        }

        _map[type] = converted;
        foreach (var parameter in type.GenericParameters) converted.GenericParameters.Add(CreateGenericParameter(parameter, converted));
        foreach (var nested in type.NestedTypes) CreateTypeShell(nested, converted);
    }

    private C.GenericParameter CreateGenericParameter(GenericParameter parameter, C.IGenericParameterProvider owner)
    {
        var converted = new C.GenericParameter(parameter.Name ?? string.Empty, owner) { Attributes = (C.GenericParameterAttributes)parameter.Attributes };
        _map[parameter] = converted;
        return converted;
    }

    private void CreateMemberShells(TypeDefinition type)
    {
        var owner = (C.TypeDefinition)_map[type];
        foreach (var field in type.Fields)
        {
            var converted = new C.FieldDefinition(field.Name, (C.FieldAttributes)field.Attributes, _typeParameterOwner);
            _map[field] = converted;
            owner.Fields.Add(converted);
        }

        foreach (var method in type.Methods)
        {
            var converted = new C.MethodDefinition(method.Name, (C.MethodAttributes)method.Attributes, _typeParameterOwner)
            {
                ImplAttributes = (C.MethodImplAttributes)method.ImplAttributes,
            };
            foreach (var parameter in method.GenericParameters) converted.GenericParameters.Add(CreateGenericParameter(parameter, converted));
            _map[method] = converted;
            owner.Methods.Add(converted);
        }
    }

    private void FillType(TypeDefinition type)
    {
        var converted = (C.TypeDefinition)_map[type];
        converted.BaseType = type.BaseType is null ? null : ConvertTypeDefOrRef(type.BaseType);
        if (type.ClassLayout is { } layout)
        {
            converted.PackingSize = (short)layout.PackingSize;
            converted.ClassSize = (int)layout.ClassSize;
        }

        FillGenericParameters(type.GenericParameters);
        foreach (var implementation in type.Interfaces)
        {
            if (implementation.Interface is null) continue;
            var copied = new C.InterfaceImplementation(ConvertTypeDefOrRef(implementation.Interface));
            WriteAttributes(implementation, copied);
            converted.Interfaces.Add(copied);
        }

        foreach (var field in type.Fields) FillField(field);
        foreach (var method in type.Methods) FillMethod(method);
        foreach (var implementation in type.MethodImplementations)
        {
            if (implementation.Body is MethodDefinition body && _map.TryGetValue(body, out var mapped) && implementation.Declaration is not null)
                ((C.MethodDefinition)mapped).Overrides.Add(ConvertMethod(implementation.Declaration));
        }

        foreach (var property in type.Properties) converted.Properties.Add(ConvertProperty(property));
        foreach (var @event in type.Events) converted.Events.Add(ConvertEvent(@event));
        WriteAttributes(type, converted);
    }

    private void FillGenericParameters(IEnumerable<GenericParameter> parameters)
    {
        foreach (var parameter in parameters)
        {
            var converted = (C.GenericParameter)_map[parameter];
            foreach (var constraint in parameter.Constraints)
            {
                if (constraint.Constraint is null) continue;
                var copied = new C.GenericParameterConstraint(ConvertTypeDefOrRef(constraint.Constraint));
                WriteAttributes(constraint, copied);
                converted.Constraints.Add(copied);
            }

            WriteAttributes(parameter, converted);
        }
    }

    private void FillField(FieldDefinition field)
    {
        var converted = (C.FieldDefinition)_map[field];
        if (field.Signature is not null) converted.FieldType = ConvertType(field.Signature.FieldType);
        if (field.FieldOffset is { } offset) converted.Offset = offset;
        if (field.FieldRva is { } data) converted.InitialValue = ReadSegment(data);
        if (field.Constant is { } constant) converted.Constant = constant.Interpret();
        if (field.MarshalDescriptor is { } marshal) converted.MarshalInfo = ConvertMarshal(marshal);
        WriteAttributes(field, converted);
    }

    private static byte[] ReadSegment(ISegment segment)
    {
        if (segment is DataSegment data) return data.Data;
        using var stream = new MemoryStream();
        segment.Write(new BinaryStreamWriter(stream));
        return stream.ToArray();
    }

    private static C.MarshalInfo ConvertMarshal(MarshalDescriptor descriptor) => descriptor switch
    {
        CecilMarshalDescriptor read => read.Info,
        _ => new C.MarshalInfo((C.NativeType)(byte)descriptor.NativeType),
    };

    private void FillMethod(MethodDefinition method)
    {
        var converted = (C.MethodDefinition)_map[method];
        FillGenericParameters(method.GenericParameters);
        if (method.Signature is { } signature)
        {
            converted.HasThis = signature.HasThis;
            converted.ExplicitThis = signature.ExplicitThis;
            converted.CallingConvention = (C.MethodCallingConvention)(byte)signature.CallingConvention;
            converted.ReturnType = ConvertType(signature.ReturnType);
            for (var i = 0; i < signature.ParameterTypes.Count; i++)
            {
                var definition = method.ParameterDefinitions.FirstOrDefault(candidate => candidate.Sequence == i + 1);
                var parameter = new C.ParameterDefinition(definition?.Name ?? string.Empty,
                    (C.ParameterAttributes)(definition?.Attributes ?? 0), ConvertType(signature.ParameterTypes[i]));
                if (definition is not null)
                {
                    if (definition.Constant is { } constant) parameter.Constant = constant.Interpret();
                    if (definition.MarshalDescriptor is { } marshal) parameter.MarshalInfo = ConvertMarshal(marshal);
                    WriteAttributes(definition, parameter);
                }

                converted.Parameters.Add(parameter);
            }
        }

        if (method.ParameterDefinitions.FirstOrDefault(candidate => candidate.Sequence == 0) is { } returnDefinition)
        {
            var returnType = converted.MethodReturnType;
            returnType.Attributes = (C.ParameterAttributes)returnDefinition.Attributes;
            if (returnDefinition.MarshalDescriptor is { } marshal) returnType.MarshalInfo = ConvertMarshal(marshal);
            if (returnDefinition.Constant is { } constant) returnType.Constant = constant.Interpret();
            WriteAttributes(returnDefinition, returnType);
        }

        if (method.ImplementationMap is { } map)
            converted.PInvokeInfo = new C.PInvokeInfo((C.PInvokeAttributes)map.Attributes, map.Name ?? method.Name,
                map.Scope is null ? _target.ModuleReferences.FirstOrDefault() : ConvertModuleReference(map.Scope));
        if (method.CilMethodBody is { } body) WriteBody(body, method, converted);
        WriteAttributes(method, converted);
    }

    private C.PropertyDefinition ConvertProperty(PropertyDefinition property)
    {
        var converted = new C.PropertyDefinition(property.Name, (C.PropertyAttributes)property.Attributes,
            property.Signature is null ? CorLibType(ElementType.Object) : ConvertType(property.Signature.ReturnType))
        {
            HasThis = property.Signature?.HasThis ?? false,
        };
        if (property.Signature is not null)
            foreach (var type in property.Signature.ParameterTypes) converted.Parameters.Add(new C.ParameterDefinition(ConvertType(type)));
        foreach (var semantics in property.Semantics)
        {
            if (semantics.Method is null || !_map.TryGetValue(semantics.Method, out var mapped)) continue;
            var accessor = (C.MethodDefinition)mapped;
            switch (semantics.Attributes)
            {
                case MethodSemanticsAttributes.Getter: converted.GetMethod = accessor; break;
                case MethodSemanticsAttributes.Setter: converted.SetMethod = accessor; break;
                default: converted.OtherMethods.Add(accessor); break;
            }
        }

        if (property.Constant is { } constant) converted.Constant = constant.Interpret();
        WriteAttributes(property, converted);
        return converted;
    }

    private C.EventDefinition ConvertEvent(EventDefinition @event)
    {
        var converted = new C.EventDefinition(@event.Name, (C.EventAttributes)@event.Attributes,
            @event.EventType is null ? CorLibType(ElementType.Object) : ConvertTypeDefOrRef(@event.EventType));
        foreach (var semantics in @event.Semantics)
        {
            if (semantics.Method is null || !_map.TryGetValue(semantics.Method, out var mapped)) continue;
            var accessor = (C.MethodDefinition)mapped;
            switch (semantics.Attributes)
            {
                case MethodSemanticsAttributes.AddOn: converted.AddMethod = accessor; break;
                case MethodSemanticsAttributes.RemoveOn: converted.RemoveMethod = accessor; break;
                case MethodSemanticsAttributes.Fire: converted.InvokeMethod = accessor; break;
                default: converted.OtherMethods.Add(accessor); break;
            }
        }

        WriteAttributes(@event, converted);
        return converted;
    }

    // ---- type references and signatures ----

    private C.TypeReference ConvertTypeDefOrRef(ITypeDefOrRef type)
    {
        if (_map.TryGetValue(type, out var known)) return (C.TypeReference)known;
        C.TypeReference converted;
        switch (type)
        {
            case TypeSpecification specification:
                return ConvertType(specification.Signature ?? throw new InvalidOperationException("A type specification has no signature."));
            case TypeDefinition definition:
                // A definition of another module that was not imported: refer to it by name in its assembly.
                converted = new C.TypeReference(definition.DeclaringType is null ? definition.Namespace ?? string.Empty : string.Empty,
                    definition.Name, _target, ConvertScope(definition.DeclaringModule), definition.IsValueType);
                if (definition.DeclaringType is not null) converted.DeclaringType = ConvertTypeDefOrRef(definition.DeclaringType);
                break;
            case TypeReference reference:
                if (reference.Scope is ModuleDefinition own && own == _module && _module.FindTopLevelType(reference.Namespace, reference.Name) is { } local)
                    return ConvertTypeDefOrRef(local);
                if (reference.Scope is TypeReference or TypeDefinition)
                {
                    var declaring = ConvertTypeDefOrRef((ITypeDefOrRef)reference.Scope);
                    if (declaring is C.TypeDefinition declaringDefinition)
                        return declaringDefinition.NestedTypes.FirstOrDefault(nested => nested.Name == reference.Name)
                            ?? throw new InvalidOperationException($"The nested type {reference.FullName} is not defined.");
                    converted = new C.TypeReference(string.Empty, reference.Name, _target, declaring.Scope, reference.KnownValueType ?? false) { DeclaringType = declaring };
                }
                else
                {
                    // A TypeRef row does not say value or reference type; the signatures that use it do (ConvertType).
                    converted = new C.TypeReference(reference.Namespace ?? string.Empty, reference.Name, _target, ConvertScope(reference.Scope),
                        reference.KnownValueType ?? false);
                }

                break;
            default:
                throw new NotSupportedException($"Cannot write a {type.GetType().Name}.");
        }

        _map[type] = converted;
        return converted;
    }

    private C.TypeReference ConvertType(TypeSignature type)
    {
        switch (type)
        {
            case CorLibTypeSignature corLib:
                return CorLibType(corLib.ElementType);
            case TypeDefOrRefSignature named:
                var reference = ConvertTypeDefOrRef(named.Type);
                if (reference is not C.TypeDefinition && reference is not C.TypeSpecification) reference.IsValueType = named.IsValueType;
                return reference;
            case GenericInstanceTypeSignature instance:
                var generic = new C.GenericInstanceType(ConvertTypeDefOrRef(instance.GenericType)) { IsValueType = instance.IsValueType };
                if (generic.ElementType is not C.TypeDefinition) generic.ElementType.IsValueType = instance.IsValueType;
                foreach (var argument in instance.TypeArguments) generic.GenericArguments.Add(ConvertType(argument));
                return generic;
            case SzArrayTypeSignature array:
                return new C.ArrayType(ConvertType(array.BaseType));
            case ArrayTypeSignature array:
                var converted = new C.ArrayType(ConvertType(array.BaseType), array.Rank);
                for (var i = 0; i < array.Dimensions.Count; i++)
                {
                    var dimension = array.Dimensions[i];
                    converted.Dimensions[i] = new C.ArrayDimension(dimension.LowerBound,
                        dimension.Size is { } size ? (dimension.LowerBound ?? 0) + size - 1 : null);
                }

                return converted;
            case ByReferenceTypeSignature byRef:
                return new C.ByReferenceType(ConvertType(byRef.BaseType));
            case PointerTypeSignature pointer:
                return new C.PointerType(ConvertType(pointer.BaseType));
            case PinnedTypeSignature pinned:
                return new C.PinnedType(ConvertType(pinned.BaseType));
            case BoxedTypeSignature boxed:
                return ConvertType(boxed.BaseType);
            case CustomModifierTypeSignature modifier:
                return modifier.IsRequired
                    ? new C.RequiredModifierType(ConvertTypeDefOrRef(modifier.ModifierType), ConvertType(modifier.BaseType))
                    : new C.OptionalModifierType(ConvertTypeDefOrRef(modifier.ModifierType), ConvertType(modifier.BaseType));
            case GenericParameterSignature parameter:
                return GenericParameter(parameter.ParameterType, parameter.Index);
            case FunctionPointerTypeSignature pointer:
                var function = new C.FunctionPointerType();
                FillMethodSignature(function, pointer.Signature);
                return function;
            default:
                throw new NotSupportedException($"Cannot write a {type.GetType().Name}.");
        }
    }

    private C.TypeReference CorLibType(ElementType type)
    {
        if (CorLibSelf is null) return CorLibFromTypeSystem(type);
        // A corlib writes its own primitives: its definitions, marked with their element types.
        var name = _module.CorLibTypeFactory.FromElementType(type)?.Name ?? "Object";
        var definition = (C.TypeReference)ConvertTypeDefOrRef(_module.FindTopLevelType("System", name)
            ?? throw new InvalidOperationException($"The corlib defines no System.{name}."));
        ElementTypeField.SetValue(definition, Enum.ToObject(ElementTypeField.FieldType, (byte)type));
        return definition;
    }

    private static readonly System.Reflection.FieldInfo ElementTypeField = typeof(C.TypeReference)
        .GetField("etype", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>The module itself when it is the corlib (it defines System.Object), else null.</summary>
    private ModuleDefinition? CorLibSelf => _module.CorLibTypeFactory.CorLibScope == _module || _module.FindTopLevelType("System", "Object") is not null
        ? _module
        : null;

    private C.TypeReference CorLibNamed(string name) => CorLibSelf is not null
        ? ConvertTypeDefOrRef(_module.FindTopLevelType("System", name) ?? throw new InvalidOperationException($"The corlib defines no System.{name}."))
        : new C.TypeReference("System", name, _target, _target.TypeSystem.CoreLibrary);

    private C.TypeReference CorLibFromTypeSystem(ElementType type) => type switch
    {
        ElementType.Void => _target.TypeSystem.Void,
        ElementType.Boolean => _target.TypeSystem.Boolean,
        ElementType.Char => _target.TypeSystem.Char,
        ElementType.I1 => _target.TypeSystem.SByte,
        ElementType.U1 => _target.TypeSystem.Byte,
        ElementType.I2 => _target.TypeSystem.Int16,
        ElementType.U2 => _target.TypeSystem.UInt16,
        ElementType.I4 => _target.TypeSystem.Int32,
        ElementType.U4 => _target.TypeSystem.UInt32,
        ElementType.I8 => _target.TypeSystem.Int64,
        ElementType.U8 => _target.TypeSystem.UInt64,
        ElementType.R4 => _target.TypeSystem.Single,
        ElementType.R8 => _target.TypeSystem.Double,
        ElementType.String => _target.TypeSystem.String,
        ElementType.TypedByRef => _target.TypeSystem.TypedReference,
        ElementType.I => _target.TypeSystem.IntPtr,
        ElementType.U => _target.TypeSystem.UIntPtr,
        _ => _target.TypeSystem.Object,
    };

    private C.GenericParameter GenericParameter(GenericParameterType kind, int index)
    {
        C.IGenericParameterProvider owner = kind == GenericParameterType.Type ? _typeParameterOwner : _methodParameterOwner;
        while (owner.GenericParameters.Count <= index) owner.GenericParameters.Add(new C.GenericParameter(owner));
        return owner.GenericParameters[index];
    }

    private void FillMethodSignature(C.IMethodSignature target, MethodSignature signature)
    {
        target.HasThis = signature.HasThis;
        target.ExplicitThis = signature.ExplicitThis;
        target.CallingConvention = (C.MethodCallingConvention)(byte)signature.CallingConvention;
        target.MethodReturnType.ReturnType = ConvertType(signature.ReturnType);
        foreach (var type in signature.ParameterTypes) target.Parameters.Add(new C.ParameterDefinition(ConvertType(type)));
        for (var i = 0; i < signature.SentinelParameterTypes.Count; i++)
        {
            var converted = ConvertType(signature.SentinelParameterTypes[i]);
            target.Parameters.Add(new C.ParameterDefinition(i == 0 ? new C.SentinelType(converted) : converted));
        }
    }

    // ---- member references ----

    private C.MethodReference ConvertMethod(IMethodDescriptor method)
    {
        if (_map.TryGetValue(method, out var known)) return (C.MethodReference)known;
        C.MethodReference converted;
        switch (method)
        {
            case MethodSpecification specification:
                var instance = new C.GenericInstanceMethod(ConvertMethod(specification.Method ?? throw new InvalidOperationException("A method specification has no method.")));
                foreach (var argument in specification.Signature?.TypeArguments ?? Array.Empty<TypeSignature>())
                    instance.GenericArguments.Add(ConvertType(argument));
                converted = instance;
                break;
            case MethodDefinition definition:
                converted = CreateMethodReference(definition.Name, definition.DeclaringType, definition.Signature);
                break;
            case MemberReference reference:
                var parent = reference.Parent is MethodDefinition vararg ? vararg.DeclaringType : reference.DeclaringType;
                converted = CreateMethodReference(reference.Name, parent, reference.Signature as MethodSignature);
                break;
            default:
                throw new NotSupportedException($"Cannot write a {method.GetType().Name}.");
        }

        _map[method] = converted;
        return converted;
    }

    private C.MethodReference CreateMethodReference(string? name, ITypeDefOrRef? declaringType, MethodSignature? signature)
    {
        if (declaringType is null || signature is null) throw new InvalidOperationException($"The method reference {name} is incomplete.");
        var converted = new C.MethodReference(name, _typeParameterOwner, ConvertTypeDefOrRef(declaringType));
        for (var i = 0; i < signature.GenericParameterCount; i++) converted.GenericParameters.Add(new C.GenericParameter(converted));
        FillMethodSignature(converted, signature);
        return converted;
    }

    private C.FieldReference ConvertField(IFieldDescriptor field)
    {
        if (_map.TryGetValue(field, out var known)) return (C.FieldReference)known;
        if (field.DeclaringType is not ITypeDefOrRef declaringType || field.Signature is null)
            throw new InvalidOperationException($"The field reference {field.Name} is incomplete.");
        var converted = new C.FieldReference(field.Name, ConvertType(field.Signature.FieldType), ConvertTypeDefOrRef(declaringType));
        _map[field] = converted;
        return converted;
    }

    // ---- bodies ----

    private void WriteBody(CilMethodBody body, MethodDefinition method, C.MethodDefinition target)
    {
        var converted = target.Body;
        converted.InitLocals = body.InitializeLocals;
        converted.MaxStackSize = body.MaxStack;
        var variables = new Dictionary<CilLocalVariable, CC.VariableDefinition>(ReferenceEqualityComparer.Instance);
        foreach (var variable in body.LocalVariables)
        {
            var copied = new CC.VariableDefinition(ConvertType(variable.VariableType));
            variables[variable] = copied;
            converted.Variables.Add(copied);
        }

        body.Instructions.CalculateOffsets();
        var instructions = new Dictionary<CilInstruction, CC.Instruction>(ReferenceEqualityComparer.Instance);
        var byOffset = new Dictionary<int, CC.Instruction>();
        foreach (var instruction in body.Instructions)
        {
            var copied = CC.Instruction.Create(CC.OpCodes.Nop);
            copied.OpCode = OpCodes[(ushort)instruction.OpCode.Code];
            instructions[instruction] = copied;
            byOffset.TryAdd(instruction.Offset, copied);
            converted.Instructions.Add(copied);
        }

        CC.Instruction? Target(ICilLabel? label) => label switch
        {
            null => null,
            CilInstructionLabel { Instruction: { } instruction } => instructions.TryGetValue(instruction, out var mapped)
                ? mapped
                : throw new InvalidOperationException($"{method.FullName}: a label points at an instruction outside the body."),
            _ when CilInstructionCollection.IsEndLabel(label) || label.Offset >= body.Instructions.Size => null,
            _ => byOffset.TryGetValue(label.Offset, out var atOffset)
                ? atOffset
                : throw new InvalidOperationException($"{method.FullName}: no instruction at IL_{label.Offset:X4}."),
        };

        C.ParameterDefinition Argument(object? operand) => operand switch
        {
            Parameter { MethodSignatureIndex: -1 } => converted.ThisParameter,
            Parameter parameter => target.Parameters[parameter.MethodSignatureIndex],
            IConvertible index => target.HasThis
                ? index.ToInt32(null) == 0 ? converted.ThisParameter : target.Parameters[index.ToInt32(null) - 1]
                : target.Parameters[index.ToInt32(null)],
            _ => throw new InvalidOperationException($"{method.FullName}: an argument operand is missing."),
        };

        CC.VariableDefinition Variable(object? operand) => operand switch
        {
            CilLocalVariable variable => variables.TryGetValue(variable, out var mapped)
                ? mapped
                : throw new InvalidOperationException($"{method.FullName}: a local is not in the body's list."),
            IConvertible index => converted.Variables[index.ToInt32(null)],
            _ => throw new InvalidOperationException($"{method.FullName}: a local operand is missing."),
        };

        foreach (var instruction in body.Instructions)
        {
            var copied = instructions[instruction];
            var operand = instruction.Operand;
            copied.Operand = instruction.OpCode.OperandType switch
            {
                CilOperandType.InlineNone => null,
                CilOperandType.ShortInlineBrTarget or CilOperandType.InlineBrTarget => Target(operand as ICilLabel
                    ?? (operand is CilInstruction direct ? new CilInstructionLabel(direct) : null))
                    ?? throw new InvalidOperationException($"{method.FullName}: a branch at IL_{instruction.Offset:X4} has no target."),
                CilOperandType.InlineSwitch => ((IEnumerable<ICilLabel>)operand!).Select(label => Target(label)!).ToArray(),
                CilOperandType.ShortInlineVar or CilOperandType.InlineVar => Variable(operand),
                CilOperandType.ShortInlineArgument or CilOperandType.InlineArgument => Argument(operand),
                CilOperandType.ShortInlineI => instruction.OpCode.Code == CilCode.Ldc_I4_S ? Convert.ToSByte(operand) : Convert.ToByte(operand),
                CilOperandType.InlineI => Convert.ToInt32(operand),
                CilOperandType.InlineI8 => Convert.ToInt64(operand),
                CilOperandType.ShortInlineR => Convert.ToSingle(operand),
                CilOperandType.InlineR => Convert.ToDouble(operand),
                CilOperandType.InlineString => operand?.ToString() ?? string.Empty,
                CilOperandType.InlineSig => operand is StandAloneSignature { Signature: MethodSignature signature }
                    ? CreateCallSite(signature)
                    : throw new InvalidOperationException($"{method.FullName}: calli needs a method signature."),
                _ => ConvertMember(operand, method),
            };
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            converted.ExceptionHandlers.Add(new CC.ExceptionHandler((CC.ExceptionHandlerType)(int)handler.HandlerType)
            {
                TryStart = Target(handler.TryStart),
                TryEnd = Target(handler.TryEnd),
                HandlerStart = Target(handler.HandlerStart),
                HandlerEnd = Target(handler.HandlerEnd),
                FilterStart = Target(handler.FilterStart),
                CatchType = handler.ExceptionType is null ? null : ConvertTypeDefOrRef(handler.ExceptionType),
            });
        }

        // Short branches the callers wrote may not reach; long forms always do. Cecil then picks the short ones that fit.
        foreach (var instruction in converted.Instructions)
            if (instruction.OpCode.OperandType == CC.OperandType.ShortInlineBrTarget)
                instruction.OpCode = LongBranch(instruction.OpCode);
        try
        {
            // Cecil picks short or long forms here for branches, argument and local loads and
            // constants, so the written opcodes can differ from the model's; AsmResolver writes
            // opcodes as given unless OptimizeMacros is called on the collection.
            converted.OptimizeMacros();
        }
        catch (Exception exception) when (exception is NullReferenceException or InvalidCastException or ArgumentException)
        {
            throw new InvalidOperationException($"{method.FullName}: an instruction has an operand that does not fit its opcode.", exception);
        }
    }

    private object ConvertMember(object? operand, MethodDefinition method) => operand switch
    {
        MemberReference { IsField: true } field => ConvertField(field),
        IMethodDescriptor called => ConvertMethod(called),
        IFieldDescriptor field => ConvertField(field),
        ITypeDefOrRef type => ConvertTypeDefOrRef(type),
        TypeSignature signature => ConvertType(signature),
        _ => throw new InvalidOperationException($"{method.FullName}: an operand of type {operand?.GetType().Name ?? "null"} cannot be written."),
    };

    private C.CallSite CreateCallSite(MethodSignature signature)
    {
        var site = new C.CallSite(_typeParameterOwner);
        FillMethodSignature(site, signature);
        return site;
    }

    private static CC.OpCode LongBranch(CC.OpCode code) => code.Code switch
    {
        CC.Code.Br_S => CC.OpCodes.Br,
        CC.Code.Brfalse_S => CC.OpCodes.Brfalse,
        CC.Code.Brtrue_S => CC.OpCodes.Brtrue,
        CC.Code.Beq_S => CC.OpCodes.Beq,
        CC.Code.Bge_S => CC.OpCodes.Bge,
        CC.Code.Bgt_S => CC.OpCodes.Bgt,
        CC.Code.Ble_S => CC.OpCodes.Ble,
        CC.Code.Blt_S => CC.OpCodes.Blt,
        CC.Code.Bne_Un_S => CC.OpCodes.Bne_Un,
        CC.Code.Bge_Un_S => CC.OpCodes.Bge_Un,
        CC.Code.Bgt_Un_S => CC.OpCodes.Bgt_Un,
        CC.Code.Ble_Un_S => CC.OpCodes.Ble_Un,
        CC.Code.Blt_Un_S => CC.OpCodes.Blt_Un,
        CC.Code.Leave_S => CC.OpCodes.Leave,
        _ => code,
    };

    // ---- custom attributes ----

    private void WriteAttributes(IHasCustomAttribute source, C.ICustomAttributeProvider target)
    {
        foreach (var attribute in source.CustomAttributes)
        {
            if (attribute.Constructor is null) continue;
            var constructor = ConvertMethod(attribute.Constructor);
            if (attribute.Signature?.RawBlob is { } blob)
            {
                target.CustomAttributes.Add(new C.CustomAttribute(constructor, blob));
                continue;
            }

            var converted = new C.CustomAttribute(constructor);
            if (attribute.Signature is { } signature)
            {
                foreach (var argument in signature.FixedArguments) converted.ConstructorArguments.Add(ConvertArgument(argument));
                foreach (var named in signature.NamedArguments)
                {
                    var value = new C.CustomAttributeNamedArgument(named.MemberName, ConvertArgument(named.Argument));
                    if (named.MemberType == CustomAttributeArgumentMemberType.Field) converted.Fields.Add(value);
                    else converted.Properties.Add(value);
                }
            }

            target.CustomAttributes.Add(converted);
        }
    }

    private C.CustomAttributeArgument ConvertArgument(CustomAttributeArgument argument)
    {
        var type = ConvertType(argument.ArgumentType);
        if (argument.ArgumentType is SzArrayTypeSignature array)
        {
            if (argument.IsNullArray) return new C.CustomAttributeArgument(type, null);
            var elementType = ConvertType(array.BaseType);
            return new C.CustomAttributeArgument(type, argument.Elements
                .Select(element =>
                {
                    if (element is CustomAttributeArgument nested) return new C.CustomAttributeArgument(elementType, ConvertArgument(nested));
                    RegisterEnum(elementType, element);
                    return new C.CustomAttributeArgument(elementType, ConvertElement(element));
                })
                .ToArray());
        }

        RegisterEnum(type, argument.Element);
        return new C.CustomAttributeArgument(type, ConvertElement(argument.Element));
    }

    /// <summary>An argument of a non-primitive value type is an enum whose underlying type is the boxed value's.</summary>
    private void RegisterEnum(C.TypeReference type, object? value)
    {
        if (!type.IsValueType || type.IsPrimitive || value is null || Type.GetTypeCode(value.GetType()) is var code
            && code is not (TypeCode.Boolean or TypeCode.Char or >= TypeCode.SByte and <= TypeCode.UInt64))
            return;
        var underlying = code switch
        {
            TypeCode.Boolean => CorLibType(ElementType.Boolean),
            TypeCode.Char => CorLibType(ElementType.Char),
            TypeCode.SByte => CorLibType(ElementType.I1),
            TypeCode.Byte => CorLibType(ElementType.U1),
            TypeCode.Int16 => CorLibType(ElementType.I2),
            TypeCode.UInt16 => CorLibType(ElementType.U2),
            TypeCode.Int32 => CorLibType(ElementType.I4),
            TypeCode.UInt32 => CorLibType(ElementType.U4),
            TypeCode.Int64 => CorLibType(ElementType.I8),
            _ => CorLibType(ElementType.U8),
        };
        _enums.Register(type, underlying, CorLibNamed("Enum"));
    }

    private object? ConvertElement(object? element) => element switch
    {
        TypeSignature type => ConvertType(type),
        CustomAttributeArgument boxed => ConvertArgument(boxed),
        Utf8String text => text.Value,
        _ => element,
    };
}
