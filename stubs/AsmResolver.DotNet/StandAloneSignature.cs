// Stand-in for AsmResolver.DotNet (StandAloneSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A signature on its own: the call site of a calli.</summary>
public partial class StandAloneSignature : MetadataMember
{
    public StandAloneSignature(CallingConventionSignature? signature) : base(new MetadataToken(TableIndex.StandAloneSig, 0)) =>
        Signature = signature;

    public CallingConventionSignature? Signature { get; set; }
}
