// Stand-in for AsmResolver.DotNet (TypeDescriptorExtensions): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

public static partial class TypeDescriptorExtensions
{
    public static bool IsTypeOf(this ITypeDescriptor type, string? ns, string? name) =>
        type.Name == name && (type.Namespace ?? string.Empty) == (ns ?? string.Empty);

    public static TypeSignature MakeSzArrayType(this ITypeDescriptor type) => new SzArrayTypeSignature(type.ToTypeSignature());

    public static TypeSignature MakeByReferenceType(this ITypeDescriptor type) => new ByReferenceTypeSignature(type.ToTypeSignature());

    public static TypeSignature MakePinnedType(this ITypeDescriptor type) => new PinnedTypeSignature(type.ToTypeSignature());

    public static TypeSignature MakePointerType(this ITypeDescriptor type) => new PointerTypeSignature(type.ToTypeSignature());

    public static GenericInstanceTypeSignature MakeGenericInstanceType(this ITypeDescriptor type, params TypeSignature[] typeArguments) =>
        new(type.ToTypeDefOrRef(), type.IsValueType, typeArguments);

    public static GenericInstanceTypeSignature MakeGenericInstanceType(this ITypeDescriptor type, bool isValueType, params TypeSignature[] typeArguments) =>
        new(type.ToTypeDefOrRef(), isValueType, typeArguments);

    public static TypeReference CreateTypeReference(this IResolutionScope scope, string? ns, string name) =>
        new(scope.ContextModule, scope, ns, name);
}
