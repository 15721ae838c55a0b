// Stand-in for AsmResolver.DotNet (Signatures.MemberSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public abstract partial class MemberSignature : CallingConventionSignature
{
    protected MemberSignature(CallingConventionAttributes attributes) : base(attributes)
    {
    }

    /// <summary>The field type, or the return type of a method.</summary>
    public abstract TypeSignature MemberReturnType { get; }
}
