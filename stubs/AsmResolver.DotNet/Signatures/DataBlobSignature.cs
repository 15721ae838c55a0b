// Stand-in for AsmResolver.DotNet (Signatures.DataBlobSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Buffers.Binary;
using System.Text;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>The raw little-endian bytes of a constant, as the Constant table's blob holds them.</summary>
public partial class DataBlobSignature : ExtendableBlobSignature
{
    public DataBlobSignature(byte[] data) => Data = data;

    public byte[] Data { get; set; }

    /// <summary>The value the bytes hold when read as the element type (null for a null reference).</summary>
    public object? InterpretData(ElementType type) => type switch
    {
        ElementType.Boolean => Data[0] != 0,
        ElementType.Char => (char)BinaryPrimitives.ReadUInt16LittleEndian(Data),
        ElementType.I1 => (sbyte)Data[0],
        ElementType.U1 => Data[0],
        ElementType.I2 => BinaryPrimitives.ReadInt16LittleEndian(Data),
        ElementType.U2 => BinaryPrimitives.ReadUInt16LittleEndian(Data),
        ElementType.I4 => BinaryPrimitives.ReadInt32LittleEndian(Data),
        ElementType.U4 => BinaryPrimitives.ReadUInt32LittleEndian(Data),
        ElementType.I8 => BinaryPrimitives.ReadInt64LittleEndian(Data),
        ElementType.U8 => BinaryPrimitives.ReadUInt64LittleEndian(Data),
        ElementType.R4 => BinaryPrimitives.ReadSingleLittleEndian(Data),
        ElementType.R8 => BinaryPrimitives.ReadDoubleLittleEndian(Data),
        ElementType.String => Encoding.Unicode.GetString(Data),
        ElementType.Class => null,
        _ => throw new NotSupportedException($"A constant of element type {type} cannot be read."),
    };

    /// <summary>The blob of a boxed primitive or string (a null reference is four zero bytes).</summary>
    public static DataBlobSignature FromValue(object? value)
    {
        var data = value switch
        {
            null => new byte[4],
            bool flag => new[] { flag ? (byte)1 : (byte)0 },
            char character => BitConverter.GetBytes(character),
            sbyte number => new[] { (byte)number },
            byte number => new[] { number },
            short number => BitConverter.GetBytes(number),
            ushort number => BitConverter.GetBytes(number),
            int number => BitConverter.GetBytes(number),
            uint number => BitConverter.GetBytes(number),
            long number => BitConverter.GetBytes(number),
            ulong number => BitConverter.GetBytes(number),
            float number => BitConverter.GetBytes(number),
            double number => BitConverter.GetBytes(number),
            string text => Encoding.Unicode.GetBytes(text),
            _ => throw new ArgumentException($"A constant cannot hold a {value.GetType()}."),
        };
        if (!BitConverter.IsLittleEndian && value is not (null or string)) Array.Reverse(data);
        return new DataBlobSignature(data);
    }
}
