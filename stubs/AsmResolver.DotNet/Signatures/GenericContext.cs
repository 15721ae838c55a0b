// Stand-in for AsmResolver.DotNet (Signatures.GenericContext): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>The type arguments of the declaring type and of the method, used to instantiate signatures.</summary>
public readonly partial struct GenericContext : IEquatable<GenericContext>
{
    public GenericContext(IGenericArgumentsProvider? type, IGenericArgumentsProvider? method)
    {
        Type = type;
        Method = method;
    }

    public IGenericArgumentsProvider? Type { get; }

    public IGenericArgumentsProvider? Method { get; }

    public bool IsEmpty => Type is null && Method is null;

    public GenericContext WithType(IGenericArgumentsProvider type) => new(type, Method);

    public GenericContext WithMethod(IGenericArgumentsProvider method) => new(Type, method);

    /// <summary>The argument for the parameter, or the parameter itself when the context has none for it.</summary>
    public TypeSignature GetTypeArgument(GenericParameterSignature parameter)
    {
        var provider = parameter.ParameterType == GenericParameterType.Type ? Type : Method;
        // An index out of range also gives back the parameter here; AsmResolver throws for it.
        return provider is not null && parameter.Index >= 0 && parameter.Index < provider.TypeArguments.Count
            ? provider.TypeArguments[parameter.Index]
            : parameter;
    }

    public static GenericContext FromType(ITypeDescriptor? type) => type switch
    {
        TypeSpecification { Signature: { } signature } => FromType(signature),
        GenericInstanceTypeSignature instance => new GenericContext(instance, null),
        TypeSignature signature when signature.GetUnderlyingGenericInstance() is { } instance => new GenericContext(instance, null),
        _ => default,
    };

    public static GenericContext FromMethod(IMethodDescriptor? method) => method switch
    {
        MethodSpecification specification => new GenericContext(FromType(specification.DeclaringType).Type, specification.Signature),
        null => default,
        _ => FromType(method.DeclaringType),
    };

    public static GenericContext FromField(IFieldDescriptor? field) => FromType(field?.DeclaringType);

    public static GenericContext FromMember(IMemberDescriptor? member) => member switch
    {
        IMethodDescriptor method => FromMethod(method),
        IFieldDescriptor field => FromField(field),
        ITypeDescriptor type => FromType(type),
        _ => default,
    };

    public bool Equals(GenericContext other) => Equals(Type, other.Type) && Equals(Method, other.Method);

    public override bool Equals(object? obj) => obj is GenericContext other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Type, Method);
}
