// Stand-in for AsmResolver.DotNet (Constant): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A default value of a field, parameter or property: its element type and its raw bytes.</summary>
public partial class Constant : MetadataMember
{
    public Constant(ElementType type, DataBlobSignature? value) : base(new MetadataToken(TableIndex.Constant, 0))
    {
        Type = type;
        Value = value;
    }

    public ElementType Type { get; set; }

    public DataBlobSignature? Value { get; set; }

    /// <summary>The constant of a boxed primitive or string; null is a null reference (element type Class).</summary>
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
    }, DataBlobSignature.FromValue(value));

    /// <summary>The value the constant holds.</summary>
    internal object? Interpret() => Value?.InterpretData(Type);

    internal Constant Copy() => new(Type, Value is null ? null : new DataBlobSignature(Value.Data.ToArray()));

    public override string ToString() => $"{Type}: {Interpret()}";
}
