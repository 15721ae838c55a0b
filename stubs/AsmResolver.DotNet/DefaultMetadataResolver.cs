// Stand-in for AsmResolver.DotNet (DefaultMetadataResolver): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

/// <summary>Resolves references to definitions in the assemblies its assembly resolver finds (following type forwarders).</summary>
public partial class DefaultMetadataResolver : IMetadataResolver
{
    public DefaultMetadataResolver(IAssemblyResolver assemblyResolver) => AssemblyResolver = assemblyResolver;

    public IAssemblyResolver AssemblyResolver { get; }

    public TypeDefinition? ResolveType(ITypeDescriptor? type)
    {
        for (var depth = 0; depth < 32 && type is not null; depth++)
        {
            switch (type)
            {
                case TypeDefinition definition:
                    return definition;
                case TypeReference reference:
                    return ResolveReference(reference, 0);
                case TypeSpecification specification:
                    type = specification.Signature?.GetUnderlyingTypeDefOrRef();
                    continue;
                case TypeSignature signature:
                    type = signature.GetUnderlyingTypeDefOrRef();
                    continue;
                default:
                    return null;
            }
        }

        return null;
    }

    private TypeDefinition? ResolveReference(TypeReference reference, int depth)
    {
        switch (reference.Scope)
        {
            case TypeReference declaring:
                return ResolveReference(declaring, depth + 1)?.NestedTypes.FirstOrDefault(type => type.Name == reference.Name);
            case TypeDefinition declaringDefinition:
                return declaringDefinition.NestedTypes.FirstOrDefault(type => type.Name == reference.Name);
            case ModuleDefinition module:
                return FindTopLevel(module, reference.Namespace, reference.Name, depth);
            case AssemblyDescriptor assembly:
                var context = reference.ContextModule;
                var definition = context?.Assembly is { } own && string.Equals(own.Name, assembly.Name, StringComparison.OrdinalIgnoreCase)
                    ? own
                    : assembly as AssemblyDefinition ?? AssemblyResolver.Resolve(assembly);
                return definition is null ? null : FindInAssembly(definition, reference.Namespace, reference.Name, depth);
            case null:
                return reference.ContextModule is { } contextModule ? FindTopLevel(contextModule, reference.Namespace, reference.Name, depth) : null;
            default:
                return null;
        }
    }

    private TypeDefinition? FindInAssembly(AssemblyDefinition assembly, string? ns, string? name, int depth)
    {
        foreach (var module in assembly.Modules)
        {
            var found = FindTopLevel(module, ns, name, depth);
            if (found is not null) return found;
        }

        return null;
    }

    private TypeDefinition? FindTopLevel(ModuleDefinition module, string? ns, string? name, int depth)
    {
        var found = module.FindTopLevelType(ns, name);
        if (found is not null || depth > 8) return found;
        // A type forwarder sends the lookup on to the assembly that now defines the type.
        var forwarder = module.ExportedTypes.FirstOrDefault(exported =>
            exported.Name == name && (exported.Namespace ?? string.Empty) == (ns ?? string.Empty));
        if (forwarder?.Implementation is not AssemblyReference target) return null;
        var assembly = AssemblyResolver.Resolve(target);
        return assembly is null ? null : FindInAssembly(assembly, ns, name, depth + 1);
    }

    public MethodDefinition? ResolveMethod(IMethodDescriptor? method)
    {
        switch (method)
        {
            case null:
                return null;
            case MethodDefinition definition:
                return definition;
            case MethodSpecification specification:
                return ResolveMethod(specification.Method);
            case MemberReference { Parent: MethodDefinition vararg }:
                return vararg;
        }

        var declaringType = ResolveType(method.DeclaringType);
        if (declaringType is null || method.Signature is not { } signature) return null;
        foreach (var candidate in declaringType.Methods)
            if (candidate.Name == method.Name && SignatureComparer.Default.Equals(candidate.Signature, signature))
                return candidate;
        return null;
    }

    public FieldDefinition? ResolveField(IFieldDescriptor? field)
    {
        switch (field)
        {
            case null:
                return null;
            case FieldDefinition definition:
                return definition;
        }

        var declaringType = ResolveType(field.DeclaringType);
        if (declaringType is null) return null;
        foreach (var candidate in declaringType.Fields)
            if (candidate.Name == field.Name && SignatureComparer.Default.Equals(candidate.Signature, field.Signature))
                return candidate;
        return null;
    }
}
