// Stand-in for AsmResolver.DotNet (Constant.Value.Data): the constant's value as its metadata blob, for callers that read the bytes.
using System.Text;

namespace AsmResolver.DotNet;

/// <summary>
/// A constant's value read as the blob the metadata stores: little-endian bytes of a primitive,
/// UTF-16 of a string, four zero bytes for a null reference.
/// </summary>
public static partial class ConstantBlob
{
    extension(object? value)
    {
        public byte[] Data => value switch
        {
            null => new byte[4],
            bool flag => [flag ? (byte)1 : (byte)0],
            char character => BitConverter.GetBytes(character),
            sbyte number => [unchecked((byte)number)],
            byte number => [number],
            short number => BitConverter.GetBytes(number),
            ushort number => BitConverter.GetBytes(number),
            int number => BitConverter.GetBytes(number),
            uint number => BitConverter.GetBytes(number),
            long number => BitConverter.GetBytes(number),
            ulong number => BitConverter.GetBytes(number),
            float number => BitConverter.GetBytes(number),
            double number => BitConverter.GetBytes(number),
            string text => Encoding.Unicode.GetBytes(text),
            _ => throw new InvalidOperationException($"A constant cannot hold a {value.GetType()}."),
        };
    }
}
