// Stand-in for AsmResolver.DotNet (MethodSemantics): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>Ties an accessor method to its property or event.</summary>
public partial class MethodSemantics : MetadataMember
{
    public MethodSemantics(MethodDefinition? method, MethodSemanticsAttributes attributes)
        : base(new MetadataToken(TableIndex.MethodSemantics, 0))
    {
        Method = method;
        Attributes = attributes;
    }

    public MethodDefinition? Method { get; set; }

    public MethodSemanticsAttributes Attributes { get; set; }

    internal static MethodDefinition? Get(IList<MethodSemantics> semantics, MethodSemanticsAttributes kind) =>
        semantics.FirstOrDefault(item => item.Attributes == kind)?.Method;

    /// <summary>Replaces the accessor of the kind (removes it for null).</summary>
    internal static void Set(IList<MethodSemantics> semantics, MethodSemanticsAttributes kind, MethodDefinition? method)
    {
        for (var i = semantics.Count - 1; i >= 0; i--)
            if (semantics[i].Attributes == kind) semantics.RemoveAt(i);
        if (method is not null) semantics.Add(new MethodSemantics(method, kind));
    }
}
