// Stand-in for AsmResolver.DotNet (TypeNameBuilder): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

/// <summary>Full names the way the callers print them: Namespace.Outer+Inner, "Ret Type::Name(Args)".</summary>
internal static partial class TypeNameBuilder
{
    internal static string GetFullName(ITypeDescriptor type)
    {
        if (type.DeclaringType is { } declaring) return declaring.FullName + "+" + type.Name;
        return string.IsNullOrEmpty(type.Namespace) ? type.Name ?? string.Empty : type.Namespace + "." + type.Name;
    }

    internal static string GetFieldFullName(string? name, ITypeDescriptor? declaringType, FieldSignature? signature) =>
        $"{signature?.FieldType.FullName ?? "???"} {(declaringType is null ? string.Empty : declaringType.FullName + "::")}{name}";

    internal static string GetMethodFullName(string? name, ITypeDescriptor? declaringType, MethodSignature? signature, string[] genericArguments)
    {
        var generic = genericArguments.Length > 0 ? "<" + string.Join(", ", genericArguments) + ">" : string.Empty;
        var parameters = signature is null ? string.Empty : string.Join(", ", signature.ParameterTypes.Select(type => type.FullName));
        return $"{signature?.ReturnType.FullName ?? "???"} {(declaringType is null ? string.Empty : declaringType.FullName + "::")}{name}{generic}({parameters})";
    }

    /// <summary>The assembly a named type belongs to: a definition's own, or the one its reference scope names.</summary>
    internal static AssemblyDescriptor? GetScopeAssembly(ITypeDescriptor type)
    {
        for (var depth = 0; depth < 64; depth++)
        {
            switch (type)
            {
                case TypeDefinition definition:
                    return definition.DeclaringModule?.Assembly;
                case TypeSignature signature when signature.GetUnderlyingTypeDefOrRef() is { } underlying:
                    type = underlying;
                    continue;
                case TypeSpecification specification when specification.Signature?.GetUnderlyingTypeDefOrRef() is { } underlying:
                    type = underlying;
                    continue;
                case TypeReference reference:
                    switch (reference.Scope)
                    {
                        case AssemblyDescriptor assembly:
                            return assembly;
                        case ITypeDescriptor declaring:
                            type = declaring;
                            continue;
                        case ModuleDefinition module:
                            return module.Assembly;
                        case { } scope:
                            return scope.GetAssembly();
                        default:
                            return reference.ContextModule?.Assembly;
                    }
                default:
                    return null;
            }
        }

        return null;
    }
}
