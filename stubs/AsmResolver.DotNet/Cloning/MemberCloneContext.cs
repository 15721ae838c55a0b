// Stand-in for AsmResolver.DotNet (Cloning.MemberCloneContext): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace AsmResolver.DotNet.Cloning;

/// <summary>The originals-to-copies map of one Clone() call and the importer that consults it.</summary>
internal sealed partial class MemberCloneContext : ReferenceImporter
{
    private readonly Dictionary<IMemberDescriptor, IMemberDescriptor> _clones = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object> _copies = new(ReferenceEqualityComparer.Instance);

    internal MemberCloneContext(ModuleDefinition target) : base(target)
    {
    }

    internal IReadOnlyDictionary<IMemberDescriptor, IMemberDescriptor> Clones => _clones;

    internal void Map(IMemberDescriptor original, IMemberDescriptor clone)
    {
        _clones[original] = clone;
        _copies.Add(clone);
    }

    public override ITypeDefOrRef ImportType(ITypeDefOrRef type)
    {
        if (_copies.Contains(type)) return type;
        return _clones.TryGetValue(type, out var clone) ? (ITypeDefOrRef)clone : base.ImportType(type);
    }

    public override IMethodDescriptor ImportMethod(IMethodDescriptor method)
    {
        if (_copies.Contains(method)) return method;
        return _clones.TryGetValue(method, out var clone) ? (IMethodDescriptor)clone : base.ImportMethod(method);
    }

    public override IFieldDescriptor ImportField(IFieldDescriptor field)
    {
        if (_copies.Contains(field)) return field;
        return _clones.TryGetValue(field, out var clone) ? (IFieldDescriptor)clone : base.ImportField(field);
    }

    internal GenericParameter CloneGenericParameterShell(GenericParameter parameter) => new(parameter.Name, parameter.Attributes);

    internal FieldDefinition CreateFieldShell(FieldDefinition field)
    {
        var clone = new FieldDefinition(field.Name, field.Attributes, (FieldSignature?)null)
        {
            FieldOffset = field.FieldOffset,
            FieldRva = field.FieldRva,
            Constant = field.Constant is null ? null : field.Constant.Copy(),
            MarshalDescriptor = field.MarshalDescriptor,
        };
        Map(field, clone);
        return clone;
    }

    internal MethodDefinition CreateMethodShell(MethodDefinition method)
    {
        var clone = new MethodDefinition(method.Name, method.Attributes, null) { ImplAttributes = method.ImplAttributes };
        foreach (var parameter in method.GenericParameters) clone.GenericParameters.Add(CloneGenericParameterShell(parameter));
        foreach (var definition in method.ParameterDefinitions)
        {
            clone.ParameterDefinitions.Add(new ParameterDefinition(definition.Sequence, definition.Name, definition.Attributes)
            {
                Constant = definition.Constant is null ? null : definition.Constant.Copy(),
                MarshalDescriptor = definition.MarshalDescriptor,
            });
        }

        Map(method, clone);
        return clone;
    }

    internal void FillType(TypeDefinition type, TypeDefinition clone)
    {
        clone.BaseType = type.BaseType is null ? null : ImportType(type.BaseType);
        clone.ClassLayout = type.ClassLayout is null ? null : new ClassLayout(type.ClassLayout.PackingSize, type.ClassLayout.ClassSize);
        FillGenericParameters(type.GenericParameters, clone.GenericParameters);
        foreach (var implementation in type.Interfaces)
        {
            var copied = new InterfaceImplementation(implementation.Interface is null ? null : ImportType(implementation.Interface));
            CopyAttributes(implementation, copied);
            clone.Interfaces.Add(copied);
        }

        foreach (var field in type.Fields) FillField(field);
        foreach (var method in type.Methods) FillMethod(method);
        foreach (var property in type.Properties) clone.Properties.Add(CloneProperty(property));
        foreach (var @event in type.Events) clone.Events.Add(CloneEvent(@event));
        foreach (var implementation in type.MethodImplementations)
        {
            clone.MethodImplementations.Add(new MethodImplementation(
                implementation.Declaration is null ? null : (IMethodDefOrRef)ImportMethod(implementation.Declaration),
                implementation.Body is null ? null : (IMethodDefOrRef)ImportMethod(implementation.Body)));
        }

        CopyAttributes(type, clone);
    }

    private void FillGenericParameters(IList<GenericParameter> source, IList<GenericParameter> target)
    {
        for (var i = 0; i < source.Count && i < target.Count; i++)
        {
            foreach (var constraint in source[i].Constraints)
            {
                var copied = new GenericParameterConstraint(constraint.Constraint is null ? null : ImportType(constraint.Constraint));
                CopyAttributes(constraint, copied);
                target[i].Constraints.Add(copied);
            }

            CopyAttributes(source[i], target[i]);
        }
    }

    internal void FillField(FieldDefinition field)
    {
        var clone = (FieldDefinition)Clones[field];
        clone.Signature = field.Signature is null ? null : ImportFieldSignature(field.Signature);
        CopyAttributes(field, clone);
    }

    internal void FillMethod(MethodDefinition method)
    {
        var clone = (MethodDefinition)Clones[method];
        clone.Signature = method.Signature is null ? null : ImportMethodSignature(method.Signature);
        FillGenericParameters(method.GenericParameters, clone.GenericParameters);
        for (var i = 0; i < method.ParameterDefinitions.Count && i < clone.ParameterDefinitions.Count; i++)
            CopyAttributes(method.ParameterDefinitions[i], clone.ParameterDefinitions[i]);
        if (method.ImplementationMap is { } map)
            clone.ImplementationMap = new ImplementationMap(map.Scope is null ? null : ImportModuleReference(map.Scope), map.Name, map.Attributes);
        if (method.CilMethodBody is { } body) clone.CilMethodBody = CloneBody(body, clone);
        CopyAttributes(method, clone);
    }

    private ModuleReference ImportModuleReference(ModuleReference reference)
    {
        var existing = TargetModule.ModuleReferences.FirstOrDefault(candidate => candidate.Name == reference.Name);
        if (existing is not null) return existing;
        var created = new ModuleReference(reference.Name) { ContextModule = TargetModule };
        TargetModule.ModuleReferences.Add(created);
        return created;
    }

    internal PropertyDefinition CloneProperty(PropertyDefinition property)
    {
        var clone = new PropertyDefinition(property.Name, property.Attributes,
            property.Signature is null ? null : ImportPropertySignature(property.Signature))
        {
            Constant = property.Constant is null ? null : property.Constant.Copy(),
        };
        foreach (var semantics in property.Semantics)
            if (semantics.Method is not null && Clones.TryGetValue(semantics.Method, out var accessor))
                clone.Semantics.Add(new MethodSemantics((MethodDefinition)accessor, semantics.Attributes));
        CopyAttributes(property, clone);
        Map(property, clone);
        return clone;
    }

    internal EventDefinition CloneEvent(EventDefinition @event)
    {
        var clone = new EventDefinition(@event.Name, @event.Attributes, @event.EventType is null ? null : ImportType(@event.EventType));
        foreach (var semantics in @event.Semantics)
            if (semantics.Method is not null && Clones.TryGetValue(semantics.Method, out var accessor))
                clone.Semantics.Add(new MethodSemantics((MethodDefinition)accessor, semantics.Attributes));
        CopyAttributes(@event, clone);
        Map(@event, clone);
        return clone;
    }

    private void CopyAttributes(IHasCustomAttribute source, IHasCustomAttribute target)
    {
        foreach (var attribute in source.CustomAttributes)
        {
            var constructor = attribute.Constructor is null ? null : (ICustomAttributeType)ImportMethod(attribute.Constructor);
            target.CustomAttributes.Add(new CustomAttribute(constructor, attribute.Signature is null ? null : CloneSignature(attribute.Signature)));
        }
    }

    private CustomAttributeSignature CloneSignature(CustomAttributeSignature signature) => new(
        signature.FixedArguments.Select(CloneArgument),
        signature.NamedArguments.Select(named => new CustomAttributeNamedArgument(named.MemberType, named.MemberName,
            ImportTypeSignature(named.ArgumentType), CloneArgument(named.Argument))))
    {
        RawBlob = signature.RawBlob,
    };

    private CustomAttributeArgument CloneArgument(CustomAttributeArgument argument) =>
        new(ImportTypeSignature(argument.ArgumentType), argument.Elements.Select(CloneElement)) { IsNullArray = argument.IsNullArray };

    private object? CloneElement(object? element) => element switch
    {
        TypeSignature type => ImportTypeSignature(type),
        CustomAttributeArgument boxed => CloneArgument(boxed),
        _ => element,
    };

    private CilMethodBody CloneBody(CilMethodBody body, MethodDefinition owner)
    {
        var clone = new CilMethodBody
        {
            InitializeLocals = body.InitializeLocals,
            MaxStack = body.MaxStack,
            ComputeMaxStackOnBuild = body.ComputeMaxStackOnBuild,
        };
        owner.CilMethodBody = clone;
        var locals = new Dictionary<CilLocalVariable, CilLocalVariable>();
        foreach (var variable in body.LocalVariables)
        {
            var copied = new CilLocalVariable(ImportTypeSignature(variable.VariableType));
            locals[variable] = copied;
            clone.LocalVariables.Add(copied);
        }

        var instructions = new Dictionary<CilInstruction, CilInstruction>(ReferenceEqualityComparer.Instance);
        foreach (var instruction in body.Instructions)
        {
            var copied = new CilInstruction(instruction.Offset, instruction.OpCode);
            instructions[instruction] = copied;
            clone.Instructions.Add(copied);
        }

        ICilLabel? MapLabel(ICilLabel? label) => label switch
        {
            null => null,
            CilInstructionLabel { Instruction: { } target } when instructions.TryGetValue(target, out var mapped) => new CilInstructionLabel(mapped),
            _ when CilInstructionCollection.IsEndLabel(label) => clone.Instructions.EndLabel,
            _ => label,
        };

        foreach (var instruction in body.Instructions)
        {
            instructions[instruction].Operand = instruction.Operand switch
            {
                ICilLabel label => MapLabel(label),
                IList<ICilLabel> labels => labels.Select(label => MapLabel(label)!).ToList(),
                CilLocalVariable variable => locals.TryGetValue(variable, out var mapped) ? mapped : variable,
                Parameter parameter => parameter.MethodSignatureIndex == -1
                    ? owner.Parameters.ThisParameter
                    : parameter.MethodSignatureIndex == -2 ? owner.Parameters.ReturnParameter : owner.Parameters.GetBySignatureIndex(parameter.MethodSignatureIndex),
                MemberReference { IsField: true } field => ImportField(field),
                IMethodDescriptor method => ImportMethod(method),
                IFieldDescriptor field => ImportField(field),
                ITypeDefOrRef type => ImportType(type),
                StandAloneSignature { Signature: MethodSignature signature } => new StandAloneSignature(ImportMethodSignature(signature)),
                var other => other,
            };
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            clone.ExceptionHandlers.Add(new CilExceptionHandler
            {
                HandlerType = handler.HandlerType,
                TryStart = MapLabel(handler.TryStart),
                TryEnd = MapLabel(handler.TryEnd),
                HandlerStart = MapLabel(handler.HandlerStart),
                HandlerEnd = MapLabel(handler.HandlerEnd),
                FilterStart = MapLabel(handler.FilterStart),
                ExceptionType = handler.ExceptionType is null ? null : ImportType(handler.ExceptionType),
            });
        }

        return clone;
    }
}
