// Stand-in for AsmResolver.DotNet (MetadataMember): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>Base of every model object; the token is the one the member had in the file it was read from.</summary>
public abstract partial class MetadataMember : IMetadataMember
{
    protected MetadataMember(MetadataToken token) => MetadataToken = token;

    public MetadataToken MetadataToken { get; internal set; }
}
