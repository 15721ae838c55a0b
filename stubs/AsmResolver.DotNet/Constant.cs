// Stand-in for AsmResolver.DotNet (Constant): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A default value of a field, parameter or property: its element type and its value.</summary>
public partial class Constant : MetadataMember
{
    public Constant(ElementType type, object? value) : base(new MetadataToken(TableIndex.Constant, 0))
    {
        Type = type;
        Value = value;
    }

    public ElementType Type { get; set; }

    /// <summary>The boxed value (null for a null reference).</summary>
    public object? Value { get; set; }

    public static Constant FromValue(object? value) => new(value switch
    {
        null => ElementType.Class,
        bool => ElementType.Boolean,
        char => ElementType.Char,
        sbyte => ElementType.I1,
        byte => ElementType.U1,
        short => ElementType.I2,
        ushort => ElementType.U2,
        int => ElementType.I4,
        uint => ElementType.U4,
        long => ElementType.I8,
        ulong => ElementType.U8,
        float => ElementType.R4,
        double => ElementType.R8,
        string => ElementType.String,
        _ => throw new ArgumentException($"A constant cannot hold a {value.GetType()}."),
    }, value);

    public override string ToString() => $"{Type}: {Value}";
}
