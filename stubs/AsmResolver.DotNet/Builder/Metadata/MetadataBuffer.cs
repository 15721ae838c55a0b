// Stand-in for AsmResolver.DotNet (Builder.Metadata.MetadataBuffer): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Builder.Metadata;

/// <summary>Metadata is written by Mono.Cecil here; the type keeps its namespace, which the callers import.</summary>
public partial class MetadataBuffer
{
}
