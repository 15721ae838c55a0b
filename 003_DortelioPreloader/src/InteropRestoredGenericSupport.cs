using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;

namespace Dortelio.Preloader;

/// <summary>
/// Generic parameter rules shared by the restoration passes.
/// </summary>
internal static class InteropRestoredGenericSupport
{
    private static readonly Type[] IntrinsicConstraints =
        [typeof(object), typeof(ValueType), typeof(Enum), typeof(Delegate), typeof(MulticastDelegate)];

    /// <summary>
    /// The CLR type a corlib constraint stands for when its meaning is the runtime's own (object,
    /// ValueType, Enum, Delegate, MulticastDelegate); null for every other type.
    /// </summary>
    internal static Type? GetIntrinsicConstraint(TypeSignature? type)
    {
        if (type is null or GenericInstanceTypeSignature or GenericParameterSignature)
            return null;
        if (type is not CorLibTypeSignature && type.Scope?.GetAssembly()?.IsCorLib != true)
            return null;
        return IntrinsicConstraints.FirstOrDefault(intrinsic => intrinsic.FullName == type.FullName);
    }

    internal static bool ContainsGenericParameter(TypeSignature? type) => type switch
    {
        null => false,
        GenericParameterSignature => true,
        GenericInstanceTypeSignature generic => generic.TypeArguments.Any(ContainsGenericParameter),
        FunctionPointerTypeSignature pointer => ContainsGenericParameter(pointer.Signature.ReturnType)
            || pointer.Signature.ParameterTypes.Any(ContainsGenericParameter),
        TypeSpecificationSignature specification => ContainsGenericParameter(specification.BaseType),
        _ => false,
    };

    /// <summary>
    /// Gives target the source method's generic parameters with their constraints bound into the
    /// interop assemblies. Fails with the first constraint that cannot be bound.
    /// </summary>
    internal static bool TryCopyMethodParameters(
        MethodDefinition source,
        MethodDefinition target,
        InteropUnstripTypeResolver resolver,
        out string? reason)
    {
        reason = null;
        target.GenericParameters.Clear();
        foreach (var parameter in source.GenericParameters)
            target.GenericParameters.Add(new GenericParameter(InteropNaming.MakeValidInSource(parameter.Name), parameter.Attributes));
        target.Signature!.IsGeneric = target.GenericParameters.Count != 0;
        target.Signature.GenericParameterCount = target.GenericParameters.Count;
        return TryCopyConstraints(source.GenericParameters, target.GenericParameters, resolver, out reason);
    }

    /// <summary>
    /// The target type already declares the parameters; only their constraints are bound here.
    /// </summary>
    internal static bool TryCopyTypeConstraints(
        TypeDefinition source,
        TypeDefinition target,
        InteropUnstripTypeResolver resolver,
        out string? reason) =>
        TryCopyConstraints(source.GenericParameters, target.GenericParameters, resolver, out reason);

    private static bool TryCopyConstraints(
        IList<GenericParameter> source,
        IList<GenericParameter> target,
        InteropUnstripTypeResolver resolver,
        out string? reason)
    {
        reason = null;
        if (source.Count != target.Count)
        {
            reason = "generic-parameter-count-mismatch";
            return false;
        }
        for (var index = 0; index < source.Count; index++)
            foreach (var constraint in source[index].Constraints)
            {
                var bound = resolver.ResolveGenericConstraint(constraint.Constraint?.ToTypeSignature(), out reason);
                if (bound is null)
                    return false;
                target[index].Constraints.Add(new GenericParameterConstraint(bound.ToTypeDefOrRef()));
            }
        return true;
    }
}
