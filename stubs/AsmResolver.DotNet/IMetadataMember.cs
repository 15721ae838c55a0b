// Stand-in for AsmResolver.DotNet (IMetadataMember): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial interface IMetadataMember
{
    MetadataToken MetadataToken { get; }
}
