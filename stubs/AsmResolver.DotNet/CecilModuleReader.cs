// Stand-in for AsmResolver.DotNet (reading): builds the model from a module Mono.Cecil reads.
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using C = Mono.Cecil;
using CC = Mono.Cecil.Cil;

namespace AsmResolver.DotNet;

/// <summary>Reads a file or buffer with Mono.Cecil and copies every type, member, signature and body into the model.</summary>
internal sealed partial class CecilModuleReader
{
    private readonly C.ModuleDefinition _source;
    private readonly ModuleDefinition _module;
    private readonly Dictionary<object, object> _map = new(ReferenceEqualityComparer.Instance);
    private readonly List<(C.TypeReference Source, TypeReference Target)> _references = new();

    private CecilModuleReader(C.ModuleDefinition source, ModuleDefinition module)
    {
        _source = source;
        _module = module;
    }

    internal static AssemblyDefinition ReadAssembly(string? path, byte[]? bytes)
    {
        var directory = path is null ? null : Path.GetDirectoryName(Path.GetFullPath(path));
        var resolver = new C.DefaultAssemblyResolver();
        if (directory is not null) resolver.AddSearchDirectory(directory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location)!);
        var parameters = new C.ReaderParameters(C.ReadingMode.Deferred) { AssemblyResolver = resolver, InMemory = true, ReadSymbols = false };
        // The Cecil module stays open (in memory) for the method bodies, which are read when first used.
        var source = path is not null
            ? C.ModuleDefinition.ReadModule(path, parameters)
            : C.ModuleDefinition.ReadModule(new MemoryStream(bytes!), parameters);
        var module = new ModuleDefinition(source.Name, true)
        {
            Mvid = source.Mvid,
            RuntimeVersion = source.RuntimeVersion,
            FilePath = path is null ? null : Path.GetFullPath(path),
            CecilInfo = new CecilModuleInfo(source.Kind, source.Architecture, source.Attributes, source.Characteristics),
        };
        var assemblyName = source.Assembly?.Name;
        var assembly = new AssemblyDefinition(assemblyName?.Name ?? Path.GetFileNameWithoutExtension(source.Name), assemblyName?.Version ?? new Version(0, 0, 0, 0));
        if (assemblyName is not null)
        {
            assembly.Culture = string.IsNullOrEmpty(assemblyName.Culture) ? null : assemblyName.Culture;
            assembly.PublicKey = assemblyName.PublicKey is { Length: > 0 } key ? key : null;
            assembly.Attributes = (AssemblyAttributes)assemblyName.Attributes;
            assembly.HashAlgorithm = (AssemblyHashAlgorithm)assemblyName.HashAlgorithm;
        }

        assembly.Modules.Add(module);
        new CecilModuleReader(source, module).Read(source.Assembly);
        return assembly;
    }

    private void Read(C.AssemblyDefinition? sourceAssembly)
    {
        foreach (var reference in _source.AssemblyReferences) _module.AssemblyReferences.Add(ConvertAssemblyReference(reference));
        foreach (var reference in _source.ModuleReferences) _module.ModuleReferences.Add(ConvertModuleReference(reference));
        // The corlib scope is the module itself when it defines System.Object, else its corlib reference.
        _module.CorLibTypeFactory = new CorLibTypeFactory(_source.Types.Any(type => type.Namespace == "System" && type.Name == "Object")
            ? _module
            : KnownCorLibs.FindIn(_module));
        foreach (var exported in _source.ExportedTypes)
        {
            // Nested exported types are skipped, so only top-level ones reach the model;
            // AsmResolver lists nested exported types as well.
            if (exported.DeclaringType is not null) continue;
            _module.ExportedTypes.Add(new ExportedType(ConvertScope(exported.Scope), NullIfEmpty(exported.Namespace), exported.Name)
            {
                Attributes = (TypeAttributes)exported.Attributes,
            });
        }

        foreach (var type in _source.Types) _module.TopLevelTypes.Add(CreateTypeShell(type));
        foreach (var type in AllTypes(_source.Types)) CreateMemberShells(type);
        foreach (var type in AllTypes(_source.Types)) FillType(type);
        if (sourceAssembly is not null) ReadAttributes(sourceAssembly, _module.Assembly!);
        ReadAttributes(_source, _module);
        // Only embedded resources are kept here, and resources linked from other files or
        // assemblies are dropped, whereas AsmResolver keeps every manifest resource.
        foreach (var resource in _source.Resources.OfType<C.EmbeddedResource>())
            _module.CecilInfo!.Resources.Add((resource.Name, (uint)resource.Attributes, resource.GetResourceData()));
        if (_source.EntryPoint is { } entryPoint) _module.CecilInfo!.EntryPoint = (MethodDefinition)_map[entryPoint];
        // Mono.Cecil learns that a referenced type is a value type from the signatures it has read; a reference
        // no signature marked resolves its kind when asked.
        foreach (var (source, target) in _references)
            if (source.IsValueType) target.IsValueType = true;
    }

    /// <summary>An empty name in the file is no name in the model.</summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static IEnumerable<C.TypeDefinition> AllTypes(IEnumerable<C.TypeDefinition> types)
    {
        foreach (var type in types)
        {
            yield return type;
            foreach (var nested in AllTypes(type.NestedTypes)) yield return nested;
        }
    }

    // ---- scopes ----

    private AssemblyReference ConvertAssemblyReference(C.AssemblyNameReference reference)
    {
        if (_map.TryGetValue(reference, out var known)) return (AssemblyReference)known;
        var hasKey = reference.PublicKey is { Length: > 0 };
        var converted = new AssemblyReference(reference.Name, reference.Version ?? new Version(0, 0, 0, 0), hasKey,
            hasKey ? reference.PublicKey : reference.PublicKeyToken is { Length: > 0 } token ? token : null)
        {
            Culture = string.IsNullOrEmpty(reference.Culture) ? null : reference.Culture,
        };
        converted.Attributes = (AssemblyAttributes)reference.Attributes | (hasKey ? AssemblyAttributes.PublicKey : 0);
        _map[reference] = converted;
        return converted;
    }

    private ModuleReference ConvertModuleReference(C.ModuleReference reference)
    {
        if (_map.TryGetValue(reference, out var known)) return (ModuleReference)known;
        var converted = new ModuleReference(reference.Name) { ContextModule = _module };
        _map[reference] = converted;
        return converted;
    }

    private IResolutionScope? ConvertScope(C.IMetadataScope? scope) => scope switch
    {
        C.AssemblyNameReference assembly => _map.TryGetValue(assembly, out var known) ? (AssemblyReference)known : AddAssemblyReference(assembly),
        C.ModuleDefinition => _module,
        C.ModuleReference module => ConvertModuleReference(module),
        _ => null,
    };

    private AssemblyReference AddAssemblyReference(C.AssemblyNameReference reference)
    {
        var converted = ConvertAssemblyReference(reference);
        if (converted.Module is null) _module.AssemblyReferences.Add(converted);
        return converted;
    }

    // ---- types ----

    private TypeDefinition CreateTypeShell(C.TypeDefinition type)
    {
        var converted = new TypeDefinition(NullIfEmpty(type.Namespace), type.Name, (TypeAttributes)type.Attributes)
        {
            MetadataToken = new MetadataToken(type.MetadataToken.ToUInt32()),
        };
        _map[type] = converted;
        foreach (var parameter in type.GenericParameters) converted.GenericParameters.Add(CreateGenericParameterShell(parameter));
        foreach (var nested in type.NestedTypes) converted.NestedTypes.Add(CreateTypeShell(nested));
        return converted;
    }

    private GenericParameter CreateGenericParameterShell(C.GenericParameter parameter)
    {
        var converted = new GenericParameter(parameter.Name, (GenericParameterAttributes)parameter.Attributes);
        _map[parameter] = converted;
        return converted;
    }

    private void CreateMemberShells(C.TypeDefinition type)
    {
        var owner = (TypeDefinition)_map[type];
        foreach (var field in type.Fields)
        {
            var converted = new FieldDefinition(field.Name, (FieldAttributes)field.Attributes, (FieldSignature?)null)
            {
                MetadataToken = new MetadataToken(field.MetadataToken.ToUInt32()),
            };
            _map[field] = converted;
            owner.Fields.Add(converted);
        }

        foreach (var method in type.Methods)
        {
            var converted = new MethodDefinition(method.Name, (MethodAttributes)method.Attributes, null)
            {
                ImplAttributes = (MethodImplAttributes)method.ImplAttributes,
                MetadataToken = new MetadataToken(method.MetadataToken.ToUInt32()),
            };
            foreach (var parameter in method.GenericParameters) converted.GenericParameters.Add(CreateGenericParameterShell(parameter));
            _map[method] = converted;
            owner.Methods.Add(converted);
        }
    }

    private void FillType(C.TypeDefinition type)
    {
        var converted = (TypeDefinition)_map[type];
        converted.BaseType = type.BaseType is null ? null : ConvertTypeDefOrRef(type.BaseType);
        if (type.HasLayoutInfo)
            converted.ClassLayout = new ClassLayout((ushort)Math.Max((short)0, type.PackingSize), (uint)Math.Max(0, type.ClassSize)) { Parent = converted };
        FillGenericParameters(type.GenericParameters);
        foreach (var implementation in type.Interfaces)
        {
            var copied = new InterfaceImplementation(ConvertTypeDefOrRef(implementation.InterfaceType));
            ReadAttributes(implementation, copied);
            converted.Interfaces.Add(copied);
        }

        foreach (var field in type.Fields) FillField(field);
        foreach (var method in type.Methods) FillMethod(method, converted);
        foreach (var property in type.Properties) converted.Properties.Add(ConvertProperty(property));
        foreach (var @event in type.Events) converted.Events.Add(ConvertEvent(@event));
        ReadAttributes(type, converted);
    }

    private void FillGenericParameters(IEnumerable<C.GenericParameter> parameters)
    {
        foreach (var parameter in parameters)
        {
            var converted = (GenericParameter)_map[parameter];
            foreach (var constraint in parameter.Constraints)
            {
                var copied = new GenericParameterConstraint(ConvertTypeDefOrRef(constraint.ConstraintType));
                ReadAttributes(constraint, copied);
                converted.Constraints.Add(copied);
            }

            ReadAttributes(parameter, converted);
        }
    }

    private void FillField(C.FieldDefinition field)
    {
        var converted = (FieldDefinition)_map[field];
        converted.Signature = new FieldSignature(ConvertType(field.FieldType));
        if (field.Offset >= 0) converted.FieldOffset = field.Offset;
        if (field.InitialValue is { Length: > 0 } data) converted.FieldRva = new DataSegment(data);
        if (field.HasConstant) converted.Constant = ConvertConstant(field.Constant);
        if (field.MarshalInfo is { } marshal) converted.MarshalDescriptor = new CecilMarshalDescriptor(marshal);
        ReadAttributes(field, converted);
    }

    private static Constant ConvertConstant(object? value) => Constant.FromValue(value);

    private void FillMethod(C.MethodDefinition method, TypeDefinition owner)
    {
        var converted = (MethodDefinition)_map[method];
        converted.Signature = ConvertMethodSignature(method);
        FillGenericParameters(method.GenericParameters);
        var returnType = method.MethodReturnType;
        if (returnType.HasCustomAttributes || returnType.HasMarshalInfo || returnType.HasConstant || !string.IsNullOrEmpty(returnType.Name))
        {
            var definition = new ParameterDefinition(0, string.IsNullOrEmpty(returnType.Name) ? null : returnType.Name, (ParameterAttributes)returnType.Attributes);
            if (returnType.HasMarshalInfo) definition.MarshalDescriptor = new CecilMarshalDescriptor(returnType.MarshalInfo);
            if (returnType.HasConstant) definition.Constant = ConvertConstant(returnType.Constant);
            ReadAttributes(returnType, definition);
            converted.ParameterDefinitions.Add(definition);
        }

        foreach (var parameter in method.Parameters)
        {
            var definition = new ParameterDefinition((ushort)(parameter.Index + 1), NullIfEmpty(parameter.Name), (ParameterAttributes)parameter.Attributes);
            if (parameter.HasConstant) definition.Constant = ConvertConstant(parameter.Constant);
            if (parameter.HasMarshalInfo) definition.MarshalDescriptor = new CecilMarshalDescriptor(parameter.MarshalInfo);
            ReadAttributes(parameter, definition);
            converted.ParameterDefinitions.Add(definition);
        }

        if (method.PInvokeInfo is { } pinvoke)
            converted.ImplementationMap = new ImplementationMap(ConvertModuleReference(pinvoke.Module), pinvoke.EntryPoint,
                (ImplementationMapAttributes)pinvoke.Attributes);
        foreach (var overridden in method.Overrides)
            owner.MethodImplementations.Add(new MethodImplementation((IMethodDefOrRef)ConvertMethod(overridden), converted));
        if (method.HasBody)
        {
            converted.SetLazyBody(() =>
            {
                lock (this) return ConvertBody(method.Body, converted);
            });
        }
        ReadAttributes(method, converted);
    }

    private PropertyDefinition ConvertProperty(C.PropertyDefinition property)
    {
        var attributes = CallingConventionAttributes.Property | (property.HasThis ? CallingConventionAttributes.HasThis : 0);
        var converted = new PropertyDefinition(property.Name, (PropertyAttributes)property.Attributes,
            new PropertySignature(attributes, ConvertType(property.PropertyType), property.Parameters.Select(parameter => ConvertType(parameter.ParameterType))));
        if (property.GetMethod is { } getter) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[getter], MethodSemanticsAttributes.Getter));
        if (property.SetMethod is { } setter) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[setter], MethodSemanticsAttributes.Setter));
        foreach (var other in property.OtherMethods) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[other], MethodSemanticsAttributes.Other));
        if (property.HasConstant) converted.Constant = ConvertConstant(property.Constant);
        ReadAttributes(property, converted);
        return converted;
    }

    private EventDefinition ConvertEvent(C.EventDefinition @event)
    {
        var converted = new EventDefinition(@event.Name, (EventAttributes)@event.Attributes, ConvertTypeDefOrRef(@event.EventType));
        if (@event.AddMethod is { } add) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[add], MethodSemanticsAttributes.AddOn));
        if (@event.RemoveMethod is { } remove) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[remove], MethodSemanticsAttributes.RemoveOn));
        if (@event.InvokeMethod is { } fire) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[fire], MethodSemanticsAttributes.Fire));
        foreach (var other in @event.OtherMethods) converted.Semantics.Add(new MethodSemantics((MethodDefinition)_map[other], MethodSemanticsAttributes.Other));
        ReadAttributes(@event, converted);
        return converted;
    }

    // ---- type references and signatures ----

    internal ITypeDefOrRef ConvertTypeDefOrRef(C.TypeReference type)
    {
        if (type is C.TypeSpecification or C.GenericParameter) return new TypeSpecification(ConvertType(type));
        if (_map.TryGetValue(type, out var known)) return (ITypeDefOrRef)known;
        ITypeDefOrRef converted;
        switch (type)
        {
            case C.TypeDefinition definition when definition.Module == _source:
                return (TypeDefinition)_map[definition];
            default:
                var scope = type.DeclaringType is { } declaring
                    ? ConvertTypeDefOrRef(declaring) as IResolutionScope ?? _module
                    : ConvertScope(type.Scope);
                converted = new TypeReference(_module, scope, NullIfEmpty(type.Namespace), type.Name);
                _references.Add((type, (TypeReference)converted));
                break;
        }

        _map[type] = converted;
        return converted;
    }

    internal TypeSignature ConvertType(C.TypeReference type)
    {
        switch (type)
        {
            case C.GenericParameter parameter:
                return new GenericParameterSignature(_module,
                    parameter.Type == C.GenericParameterType.Method ? GenericParameterType.Method : GenericParameterType.Type, parameter.Position);
            case C.ByReferenceType byRef:
                return new ByReferenceTypeSignature(ConvertType(byRef.ElementType));
            case C.PointerType pointer:
                return new PointerTypeSignature(ConvertType(pointer.ElementType));
            case C.PinnedType pinned:
                return new PinnedTypeSignature(ConvertType(pinned.ElementType));
            case C.SentinelType sentinel:
                return ConvertType(sentinel.ElementType);
            case C.ArrayType array when array.IsVector:
                return new SzArrayTypeSignature(ConvertType(array.ElementType));
            case C.ArrayType array:
                return new ArrayTypeSignature(ConvertType(array.ElementType), array.Dimensions.Select(dimension => new ArrayDimension(
                    dimension.UpperBound is { } upper ? upper - (dimension.LowerBound ?? 0) + 1 : null, dimension.LowerBound)).ToArray());
            case C.GenericInstanceType instance:
                return new GenericInstanceTypeSignature(ConvertTypeDefOrRef(instance.ElementType), instance.IsValueType,
                    instance.GenericArguments.Select(ConvertType));
            case C.RequiredModifierType required:
                return new CustomModifierTypeSignature(ConvertTypeDefOrRef(required.ModifierType), true, ConvertType(required.ElementType));
            case C.OptionalModifierType optional:
                return new CustomModifierTypeSignature(ConvertTypeDefOrRef(optional.ModifierType), false, ConvertType(optional.ElementType));
            case C.FunctionPointerType pointer:
                return new FunctionPointerTypeSignature(ConvertMethodSignature(pointer));
        }

        var corLib = type.MetadataType switch
        {
            C.MetadataType.Void => _module.CorLibTypeFactory.Void,
            C.MetadataType.Boolean => _module.CorLibTypeFactory.Boolean,
            C.MetadataType.Char => _module.CorLibTypeFactory.Char,
            C.MetadataType.SByte => _module.CorLibTypeFactory.SByte,
            C.MetadataType.Byte => _module.CorLibTypeFactory.Byte,
            C.MetadataType.Int16 => _module.CorLibTypeFactory.Int16,
            C.MetadataType.UInt16 => _module.CorLibTypeFactory.UInt16,
            C.MetadataType.Int32 => _module.CorLibTypeFactory.Int32,
            C.MetadataType.UInt32 => _module.CorLibTypeFactory.UInt32,
            C.MetadataType.Int64 => _module.CorLibTypeFactory.Int64,
            C.MetadataType.UInt64 => _module.CorLibTypeFactory.UInt64,
            C.MetadataType.Single => _module.CorLibTypeFactory.Single,
            C.MetadataType.Double => _module.CorLibTypeFactory.Double,
            C.MetadataType.String => _module.CorLibTypeFactory.String,
            C.MetadataType.TypedByReference => _module.CorLibTypeFactory.TypedReference,
            C.MetadataType.IntPtr => _module.CorLibTypeFactory.IntPtr,
            C.MetadataType.UIntPtr => _module.CorLibTypeFactory.UIntPtr,
            C.MetadataType.Object => _module.CorLibTypeFactory.Object,
            _ => null,
        };
        return (TypeSignature?)corLib ?? new TypeDefOrRefSignature(ConvertTypeDefOrRef(type), type.IsValueType);
    }

    private MethodSignature ConvertMethodSignature(C.IMethodSignature method)
    {
        var attributes = (CallingConventionAttributes)(byte)method.CallingConvention;
        if (method.HasThis) attributes |= CallingConventionAttributes.HasThis;
        if (method.ExplicitThis) attributes |= CallingConventionAttributes.ExplicitThis;
        var genericCount = method switch
        {
            C.MethodReference { HasGenericParameters: true } reference => reference.GenericParameters.Count,
            _ => 0,
        };
        if (genericCount > 0) attributes |= CallingConventionAttributes.Generic;
        var parameters = method.Parameters.Select(parameter => parameter.ParameterType).ToList();
        var sentinel = parameters.FindIndex(type => type is C.SentinelType);
        var signature = new MethodSignature(attributes, ConvertType(method.ReturnType),
            (sentinel < 0 ? parameters : parameters.Take(sentinel)).Select(ConvertType))
        {
            GenericParameterCount = genericCount,
        };
        if (sentinel >= 0)
        {
            signature.IncludeSentinel = true;
            foreach (var type in parameters.Skip(sentinel)) signature.SentinelParameterTypes.Add(ConvertType(type));
        }

        return signature;
    }

    // ---- member references ----

    internal IMethodDescriptor ConvertMethod(C.MethodReference method)
    {
        if (_map.TryGetValue(method, out var known)) return (IMethodDescriptor)known;
        IMethodDescriptor converted = method switch
        {
            C.GenericInstanceMethod instance => new MethodSpecification((IMethodDefOrRef)ConvertMethod(instance.ElementMethod),
                new GenericInstanceMethodSignature(instance.GenericArguments.Select(ConvertType))),
            C.MethodDefinition definition when definition.Module == _source => (MethodDefinition)_map[definition],
            _ => new MemberReference((IMemberRefParent)ConvertTypeDefOrRef(method.DeclaringType), method.Name, ConvertMethodSignature(method)),
        };
        _map[method] = converted;
        return converted;
    }

    internal IFieldDescriptor ConvertField(C.FieldReference field)
    {
        if (_map.TryGetValue(field, out var known)) return (IFieldDescriptor)known;
        IFieldDescriptor converted = field is C.FieldDefinition definition && definition.Module == _source
            ? (FieldDefinition)_map[definition]
            : new MemberReference((IMemberRefParent)ConvertTypeDefOrRef(field.DeclaringType), field.Name, new FieldSignature(ConvertType(field.FieldType)));
        _map[field] = converted;
        return converted;
    }

    // ---- bodies ----

    private CilMethodBody ConvertBody(CC.MethodBody body, MethodDefinition owner)
    {
        var converted = new CilMethodBody
        {
            InitializeLocals = body.InitLocals,
            MaxStack = body.MaxStackSize,
        };
        owner.CilMethodBody = converted;
        foreach (var variable in body.Variables) converted.LocalVariables.Add(new CilLocalVariable(ConvertType(variable.VariableType)));
        var instructions = new Dictionary<CC.Instruction, CilInstruction>(ReferenceEqualityComparer.Instance);
        foreach (var instruction in body.Instructions)
        {
            var copied = new CilInstruction(instruction.Offset, ((CilCode)(ushort)instruction.OpCode.Value).ToOpCode());
            instructions[instruction] = copied;
            converted.Instructions.Add(copied);
        }

        ICilLabel Label(CC.Instruction? target) => target is null ? converted.Instructions.EndLabel : new CilInstructionLabel(instructions[target]);

        foreach (var instruction in body.Instructions)
        {
            instructions[instruction].Operand = instruction.Operand switch
            {
                null => null,
                CC.Instruction target => Label(target),
                CC.Instruction[] targets => targets.Select(target => Label(target)).ToList(),
                CC.VariableDefinition variable => converted.LocalVariables[variable.Index],
                C.ParameterDefinition parameter => parameter.Index < 0 || parameter == body.ThisParameter
                    ? owner.Parameters.ThisParameter
                    : owner.Parameters.GetBySignatureIndex(parameter.Index),
                C.MethodReference method => ConvertMethod(method),
                C.FieldReference field => ConvertField(field),
                C.TypeReference type => ConvertTypeDefOrRef(type),
                C.CallSite site => new StandAloneSignature(ConvertMethodSignature(site)),
                var value => value,
            };
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            converted.ExceptionHandlers.Add(new CilExceptionHandler
            {
                HandlerType = (CilExceptionHandlerType)(int)handler.HandlerType,
                TryStart = Label(handler.TryStart),
                TryEnd = Label(handler.TryEnd),
                HandlerStart = Label(handler.HandlerStart),
                HandlerEnd = Label(handler.HandlerEnd),
                FilterStart = handler.FilterStart is null ? null : Label(handler.FilterStart),
                ExceptionType = handler.CatchType is null ? null : ConvertTypeDefOrRef(handler.CatchType),
            });
        }

        return converted;
    }

    // ---- custom attributes ----

    private void ReadAttributes(C.ICustomAttributeProvider source, IHasCustomAttribute target)
    {
        if (!source.HasCustomAttributes) return;
        foreach (var attribute in source.CustomAttributes)
        {
            var constructor = (ICustomAttributeType)ConvertMethod(attribute.Constructor);
            CustomAttributeSignature signature;
            try
            {
                signature = new CustomAttributeSignature(
                    attribute.ConstructorArguments.Select(ConvertArgument),
                    attribute.Fields.Select(named => ConvertNamed(CustomAttributeArgumentMemberType.Field, named))
                        .Concat(attribute.Properties.Select(named => ConvertNamed(CustomAttributeArgumentMemberType.Property, named))));
            }
            catch (Exception exception) when (exception is C.AssemblyResolutionException or InvalidOperationException or NotSupportedException)
            {
                // An enum argument whose type cannot be resolved leaves the blob undecoded; it is written back as read.
                signature = new CustomAttributeSignature { RawBlob = attribute.GetBlob() };
            }

            target.CustomAttributes.Add(new CustomAttribute(constructor, signature) { Parent = target });
        }
    }

    private CustomAttributeNamedArgument ConvertNamed(CustomAttributeArgumentMemberType kind, C.CustomAttributeNamedArgument named) =>
        new(kind, named.Name, ConvertType(named.Argument.Type), ConvertArgument(named.Argument.Type, named.Argument.Value));

    private CustomAttributeArgument ConvertArgument(C.CustomAttributeArgument argument) => ConvertArgument(argument.Type, argument.Value);

    private CustomAttributeArgument ConvertArgument(C.TypeReference type, object? value)
    {
        var converted = new CustomAttributeArgument(ConvertType(type));
        if (type is C.ArrayType)
        {
            if (value is C.CustomAttributeArgument[] elements)
                foreach (var element in elements) converted.Elements.Add(ConvertElement(element.Value));
            else
                converted.IsNullArray = true;
        }
        else
        {
            converted.Elements.Add(ConvertElement(value));
        }

        return converted;
    }

    private object? ConvertElement(object? value) => value switch
    {
        C.TypeReference type => ConvertType(type),
        C.CustomAttributeArgument boxed => ConvertArgument(boxed),
        _ => value,
    };
}
