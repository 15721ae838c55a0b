// Stand-in for AsmResolver.DotNet (Signatures.CustomAttributeArgument): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>A fixed or named argument value: its type and its element(s).</summary>
public partial class CustomAttributeArgument
{
    public CustomAttributeArgument(TypeSignature argumentType)
    {
        ArgumentType = argumentType;
        Elements = new List<object?>();
    }

    public CustomAttributeArgument(TypeSignature argumentType, object? value) : this(argumentType)
    {
        Elements.Add(value);
    }

    public CustomAttributeArgument(TypeSignature argumentType, params object?[] elements) : this(argumentType)
    {
        foreach (var element in elements) Elements.Add(element);
    }

    public CustomAttributeArgument(TypeSignature argumentType, IEnumerable<object?> elements) : this(argumentType)
    {
        foreach (var element in elements) Elements.Add(element);
    }

    public TypeSignature ArgumentType { get; set; }

    public IList<object?> Elements { get; }

    public object? Element => Elements.Count > 0 ? Elements[0] : null;

    /// <summary>Whether an array argument is null rather than empty.</summary>
    public bool IsNullArray { get; set; }

    public override string ToString() => ArgumentType is SzArrayTypeSignature
        ? $"{{{string.Join(", ", Elements)}}}"
        : Element?.ToString() ?? "null";
}
