// Stand-in for AsmResolver.DotNet (Signatures.MethodSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public partial class MethodSignature : MethodSignatureBase
{
    public MethodSignature(CallingConventionAttributes attributes, TypeSignature returnType, IEnumerable<TypeSignature> parameterTypes)
        : base(attributes, returnType, parameterTypes)
    {
    }

    /// <summary>The number of generic parameters of the method.</summary>
    public int GenericParameterCount { get; set; }

    /// <summary>The parameters after the vararg sentinel, if any.</summary>
    public IList<TypeSignature> SentinelParameterTypes { get; } = new List<TypeSignature>();

    public bool IncludeSentinel { get; set; }

    /// <summary>The parameters before a vararg sentinel, that every call passes.</summary>
    public int RequiredParameterCount => ParameterTypes.Count;

    public static MethodSignature CreateStatic(TypeSignature returnType) => new(CallingConventionAttributes.Default, returnType, Array.Empty<TypeSignature>());

    public static MethodSignature CreateStatic(TypeSignature returnType, params TypeSignature[] parameterTypes) =>
        new(CallingConventionAttributes.Default, returnType, parameterTypes);

    public static MethodSignature CreateStatic(TypeSignature returnType, IEnumerable<TypeSignature> parameterTypes) =>
        new(CallingConventionAttributes.Default, returnType, parameterTypes);

    public static MethodSignature CreateStatic(TypeSignature returnType, int genericParameterCount, params TypeSignature[] parameterTypes) =>
        new(genericParameterCount > 0 ? CallingConventionAttributes.Generic : CallingConventionAttributes.Default, returnType, parameterTypes)
        {
            GenericParameterCount = genericParameterCount,
        };

    public static MethodSignature CreateStatic(TypeSignature returnType, int genericParameterCount, IEnumerable<TypeSignature> parameterTypes) =>
        CreateStatic(returnType, genericParameterCount, parameterTypes.ToArray());

    public static MethodSignature CreateInstance(TypeSignature returnType) => new(CallingConventionAttributes.HasThis, returnType, Array.Empty<TypeSignature>());

    public static MethodSignature CreateInstance(TypeSignature returnType, params TypeSignature[] parameterTypes) =>
        new(CallingConventionAttributes.HasThis, returnType, parameterTypes);

    public static MethodSignature CreateInstance(TypeSignature returnType, IEnumerable<TypeSignature> parameterTypes) =>
        new(CallingConventionAttributes.HasThis, returnType, parameterTypes);

    public static MethodSignature CreateInstance(TypeSignature returnType, int genericParameterCount, params TypeSignature[] parameterTypes) =>
        new(CallingConventionAttributes.HasThis | (genericParameterCount > 0 ? CallingConventionAttributes.Generic : 0), returnType, parameterTypes)
        {
            GenericParameterCount = genericParameterCount,
        };

    public static MethodSignature CreateInstance(TypeSignature returnType, int genericParameterCount, IEnumerable<TypeSignature> parameterTypes) =>
        CreateInstance(returnType, genericParameterCount, parameterTypes.ToArray());

    /// <summary>A copy with the generic parameters of the context replaced by its arguments.</summary>
    public MethodSignature InstantiateGenericTypes(GenericContext context)
    {
        var result = new MethodSignature(Attributes, ReturnType.InstantiateGenericTypes(context),
            ParameterTypes.Select(type => type.InstantiateGenericTypes(context)))
        {
            GenericParameterCount = GenericParameterCount,
            IncludeSentinel = IncludeSentinel,
        };
        foreach (var type in SentinelParameterTypes) result.SentinelParameterTypes.Add(type.InstantiateGenericTypes(context));
        return result;
    }

    public override IImportable ImportWith(ReferenceImporter importer) => importer.ImportMethodSignature(this);
}
