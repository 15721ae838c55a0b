// Stand-in for AsmResolver.DotNet (Signatures.MethodSignatureBase): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>What method and property signatures share: a return type and parameter types.</summary>
public abstract partial class MethodSignatureBase : MemberSignature
{
    protected MethodSignatureBase(CallingConventionAttributes attributes, TypeSignature returnType, IEnumerable<TypeSignature> parameterTypes)
        : base(attributes)
    {
        ReturnType = returnType;
        ParameterTypes = new List<TypeSignature>(parameterTypes);
    }

    public TypeSignature ReturnType { get; set; }

    public IList<TypeSignature> ParameterTypes { get; }

    public override TypeSignature MemberReturnType => ReturnType;

    /// <summary>Whether the return type is System.Void.</summary>
    public bool ReturnsValue => ReturnType.ElementType != PE.DotNet.Metadata.Tables.ElementType.Void;

    public override bool IsImportedInModule(ModuleDefinition module) =>
        ReturnType.IsImportedInModule(module) && ParameterTypes.All(type => type.IsImportedInModule(module));

    public override string ToString() => $"{ReturnType.FullName} *({string.Join(", ", ParameterTypes.Select(type => type.FullName))})";
}
