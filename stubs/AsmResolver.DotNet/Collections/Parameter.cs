// Stand-in for AsmResolver.DotNet (Collections.Parameter): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet.Collections;

/// <summary>A parameter of a method as its body sees it: the signature's type plus the optional definition row.</summary>
public partial class Parameter : INameProvider
{
    internal Parameter(ParameterCollection owner, int index, int signatureIndex)
    {
        Owner = owner;
        Index = index;
        MethodSignatureIndex = signatureIndex;
    }

    internal ParameterCollection Owner { get; }

    /// <summary>The index as ldarg uses it (0 is "this" in an instance method).</summary>
    public int Index { get; internal set; }

    /// <summary>The index in the signature's parameter types (-1 for "this", -2 for the return value).</summary>
    public int MethodSignatureIndex { get; internal set; }

    /// <summary>The sequence number of the matching ParameterDefinition (0 for the return value).</summary>
    public ushort Sequence => (ushort)(MethodSignatureIndex + 1);

    public TypeSignature ParameterType
    {
        get => Owner.GetParameterType(this);
        set => Owner.SetParameterType(this, value);
    }

    /// <summary>The definition row for the parameter, when the method has one.</summary>
    public ParameterDefinition? Definition => MethodSignatureIndex < -1
        ? Owner.Method.ParameterDefinitions.FirstOrDefault(definition => definition.Sequence == 0)
        : MethodSignatureIndex < 0 ? null : Owner.Method.ParameterDefinitions.FirstOrDefault(definition => definition.Sequence == Sequence);

    public string Name => Definition?.Name ?? (MethodSignatureIndex == -1 ? "this" : $"A_{Index}");

    string? INameProvider.Name => Name;

    public ParameterDefinition GetOrCreateDefinition()
    {
        var existing = Definition;
        if (existing is not null) return existing;
        if (MethodSignatureIndex == -1) throw new InvalidOperationException("The this parameter has no definition.");
        var created = new ParameterDefinition(Sequence, null, 0);
        var definitions = Owner.Method.ParameterDefinitions;
        var position = 0;
        while (position < definitions.Count && definitions[position].Sequence < created.Sequence) position++;
        definitions.Insert(position, created);
        return created;
    }

    public override string ToString() => Name;
}
