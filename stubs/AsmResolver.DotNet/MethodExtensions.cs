// Stand-in for AsmResolver.DotNet (MethodExtensions): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

public static partial class MethodExtensions
{
    /// <summary>The generic method instance with the given type arguments.</summary>
    public static MethodSpecification MakeGenericInstanceMethod(this IMethodDefOrRef method, params TypeSignature[] typeArguments) =>
        new(method, new GenericInstanceMethodSignature(typeArguments));

    public static MethodSpecification MakeGenericInstanceMethod(this IMethodDescriptor method, params TypeSignature[] typeArguments) =>
        method as IMethodDefOrRef is { } open
            ? open.MakeGenericInstanceMethod(typeArguments)
            : throw new ArgumentException("Only a method definition or reference can be instantiated.", nameof(method));
}
