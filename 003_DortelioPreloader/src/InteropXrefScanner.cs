/*
 * Two static helpers work on IL2CPP cross-reference data. InteropXrefAttributeValidator walks
 * every method definition in an assembly's metadata and finds uses of CachedScanResultsAttribute
 * from Il2CppInterop.Common. It throws InvalidDataException when their ref or xref ranges fall
 * outside a given record count. InteropXrefScanner decodes native code at a raw address with Iced,
 * stopping at the first return or interrupt, and lazily yields method references from direct calls
 * and jumps and global references from 64-bit RIP-relative loads.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Iced.Intel;
using Il2CppInterop.Common.XrefScans;

namespace Dortelio.Preloader;

internal static class InteropXrefAttributeValidator
{
    internal static void Validate(System.Reflection.Metadata.MetadataReader reader, long recordCount, string path)
    {
        // Caches, per constructor handle, whether that constructor belongs to the scan attribute,
        // so each distinct constructor is resolved once however many methods use it.
        var constructorMatches = new Dictionary<System.Reflection.Metadata.EntityHandle, bool>();
        foreach (var methodHandle in reader.MethodDefinitions)
        {
            var definition = reader.GetMethodDefinition(methodHandle);
            foreach (var attributeHandle in definition.GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(attributeHandle);
                if (!constructorMatches.TryGetValue(attribute.Constructor, out bool scanAttribute))
                {
                    scanAttribute = IsCachedScanAttribute(reader, attribute.Constructor);
                    constructorMatches.Add(attribute.Constructor, scanAttribute);
                }

                if (scanAttribute)
                {
                    var decoded = attribute.DecodeValue(PrimitiveAttributeTypes.Instance);
                    // The ranges are accepted only as named fields; any positional argument makes
                    // the whole use invalid.
                    if (!decoded.FixedArguments.IsEmpty)
                    {
                        throw InvalidRange(path, methodHandle);
                    }

                    // Fields that are absent stay 0, so an attribute with no range fields yields
                    // two empty ranges that pass.
                    int refStart = 0, refEnd = 0, xrefStart = 0, xrefEnd = 0;
                    uint seen = 0;
                    foreach (var argument in decoded.NamedArguments)
                    {
                        // Each known field name maps to its own bit so that seen records which
                        // fields were already read; other named arguments are skipped.
                        var field = argument.Name switch
                        {
                            "RefRangeStart" => 1,
                            "RefRangeEnd" => 2,
                            "XrefRangeStart" => 4,
                            "XrefRangeEnd" => 8,
                            _ => 0,
                        };
                        if (field == 0)
                        {
                            continue;
                        }

                        // A range field must be an Int32 field, not a property, and may appear
                        // only once; a second RefRangeStart, for example, finds bit 1 already set
                        // in seen and throws.
                        if (argument.Kind != System.Reflection.Metadata.CustomAttributeNamedArgumentKind.Field ||
                            argument.Type != System.Reflection.Metadata.PrimitiveTypeCode.Int32 ||
                            argument.Value is not int value ||
                            (seen & field) != 0)
                        {
                            throw InvalidRange(path, methodHandle);
                        }

                        seen |= (uint)field;
                        switch (field)
                        {
                            case 1: refStart = value; break;
                            case 2: refEnd = value; break;
                            case 4: xrefStart = value; break;
                            case 8: xrefEnd = value; break;
                        }
                    }

                    // Both ranges must satisfy 0 <= start <= end <= recordCount. With recordCount
                    // 10, start 4 and end 10 pass, while start 4 with end 3, or with end 11,
                    // throws.
                    if (!IsRangeValid(refStart, refEnd, recordCount) ||
                        !IsRangeValid(xrefStart, xrefEnd, recordCount))
                    {
                        throw InvalidRange(path, methodHandle);
                    }
                }
            }
        }
    }

    private static bool IsCachedScanAttribute(
        System.Reflection.Metadata.MetadataReader reader,
        System.Reflection.Metadata.EntityHandle constructor)
    {
        // The constructor must be a member reference to a type reference scoped to an assembly
        // reference. An attribute type defined in the scanned assembly itself, or nested inside
        // another type, therefore never matches.
        if (constructor.Kind != System.Reflection.Metadata.HandleKind.MemberReference)
        {
            return false;
        }
        var parent = reader.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)constructor).Parent;
        if (parent.Kind != System.Reflection.Metadata.HandleKind.TypeReference)
        {
            return false;
        }
        var type = reader.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)parent);
        if (!reader.StringComparer.Equals(type.Namespace, "Il2CppInterop.Common.Attributes") ||
            !reader.StringComparer.Equals(type.Name, "CachedScanResultsAttribute") ||
            type.ResolutionScope.Kind != System.Reflection.Metadata.HandleKind.AssemblyReference)
        {
            return false;
        }
        var scope = reader.GetAssemblyReference((System.Reflection.Metadata.AssemblyReferenceHandle)type.ResolutionScope);
        return reader.StringComparer.Equals(scope.Name, "Il2CppInterop.Common");
    }

    private static bool IsRangeValid(int start, int end, long count) =>
        start >= 0 && end >= start && end <= count;

    private static System.IO.InvalidDataException InvalidRange(
        string path,
        System.Reflection.Metadata.MethodDefinitionHandle method) =>
        new("Invalid cached xref ranges on method 0x" +
            System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(method).ToString("X8") + " in " + path);

    /// <summary>
    /// Decoding a custom attribute needs a type provider. This one passes primitive type codes
    /// through and throws BadImageFormatException for System.Type, array, enum or named-type
    /// arguments, so an attribute carrying one of these stops Validate with that exception.
    /// </summary>
    private sealed class PrimitiveAttributeTypes :
        System.Reflection.Metadata.ICustomAttributeTypeProvider<System.Reflection.Metadata.PrimitiveTypeCode>
    {
        public static readonly PrimitiveAttributeTypes Instance = new();
        public System.Reflection.Metadata.PrimitiveTypeCode GetPrimitiveType(System.Reflection.Metadata.PrimitiveTypeCode typeCode) => typeCode;
        public bool IsSystemType(System.Reflection.Metadata.PrimitiveTypeCode type) => false;
        public System.Reflection.Metadata.PrimitiveTypeCode GetSystemType() => throw UnsupportedType();
        public System.Reflection.Metadata.PrimitiveTypeCode GetSZArrayType(System.Reflection.Metadata.PrimitiveTypeCode elementType) => throw UnsupportedType();
        public System.Reflection.Metadata.PrimitiveTypeCode GetTypeFromDefinition(System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.TypeDefinitionHandle handle, byte rawTypeKind) => throw UnsupportedType();
        public System.Reflection.Metadata.PrimitiveTypeCode GetTypeFromReference(System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.TypeReferenceHandle handle, byte rawTypeKind) => throw UnsupportedType();
        public System.Reflection.Metadata.PrimitiveTypeCode GetTypeFromSerializedName(string name) => throw UnsupportedType();
        public System.Reflection.Metadata.PrimitiveTypeCode GetUnderlyingEnumType(System.Reflection.Metadata.PrimitiveTypeCode type) => throw UnsupportedType();
        private static System.BadImageFormatException UnsupportedType() => new("Unsupported type in a cached xref attribute.");
    }
}

internal static class InteropXrefScanner
{
    /// <summary>
    /// The decoder is created for the process bitness (IntPtr.Size times 8, so 32 or 64) and reads
    /// bytes straight from memory through MappedCodeReader.
    /// </summary>
    internal static Decoder CreateDecoder(nint codeStart, int length)
    {
        if (codeStart == IntPtr.Zero)
        {
            throw new NullReferenceException(nameof(codeStart));
        }
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        var decoder = Decoder.Create(IntPtr.Size * 8, new MappedCodeReader(codeStart, length));
        // Setting IP to the real start address makes Iced compute relative branch and RIP-relative
        // targets as absolute addresses in the running process.
        decoder.IP = (ulong)codeStart;
        return decoder;
    }

    /// <summary>
    /// Results are produced lazily as the caller enumerates, and decoding uses the decoder's own
    /// position, so enumerating again resumes where the decoder stopped rather than at the start.
    /// </summary>
    internal static IEnumerable<XrefInstance> Scan(Decoder decoder)
    {
        while (true)
        {
            decoder.Decode(out var instruction);
            // Scanning ends at the end of the mapped bytes, at the first return, or at an INT or
            // INT1 instruction, so code after the first return is never examined.
            if (decoder.LastError == DecoderError.NoMoreBytes ||
                instruction.FlowControl == FlowControl.Return ||
                instruction.Mnemonic is Mnemonic.Int or Mnemonic.Int1)
            {
                yield break;
            }

            // Only direct branches carry a target; register or memory operands give 0 from
            // ExtractTarget and are dropped. A call at 0x1000 to 0x2000 yields a Method xref with
            // target 0x2000 and source 0x1000.
            if (instruction.Mnemonic == Mnemonic.Call || instruction.Mnemonic == Mnemonic.Jmp)
            {
                var target = ExtractTarget(in instruction);
                if (target != 0)
                {
                    yield return new XrefInstance(XrefType.Method, (nint)target, (nint)instruction.IP);
                }
            }
            else if (instruction.FlowControl != FlowControl.UnconditionalBranch &&
                     (instruction.Mnemonic == Mnemonic.Mov ||
                      instruction.Mnemonic is >= Mnemonic.Cmova and <= Mnemonic.Cmovs))
            {
                // An iterator cannot yield inside a try block that has a catch clause, so the
                // result is captured here and yielded after the try.
                XrefInstance? global = null;
                try
                {
                    // A move counts as a Global reference only when its source is a 64-bit
                    // RIP-relative memory read; the computed absolute address becomes the target.
                    // If inspecting the operand throws, the error is logged and scanning goes on
                    // with the next instruction.
                    if (instruction.Op1Kind == OpKind.Memory && instruction.IsIPRelativeMemoryOperand)
                    {
                        nint address = (nint)instruction.IPRelativeMemoryAddress;
                        if (instruction.MemorySize == MemorySize.UInt64)
                        {
                            global = new XrefInstance(XrefType.Global, address, (nint)instruction.IP);
                        }
                    }
                }
                catch (Exception exception)
                {
                    InteropGenerationDiagnostics.Log(LogLevel.Error, "Could not inspect a native global reference.", exception);
                }
                if (global.HasValue)
                {
                    yield return global.Value;
                }
            }
        }
    }

    /// <summary>
    /// Returns the branch target for near and far branch operand kinds. For any other first operand
    /// it returns 0, or throws ArgumentOutOfRangeException when throwOnUnsupported is set.
    /// </summary>
    internal static ulong ExtractTarget(in Instruction instruction, bool throwOnUnsupported = false) => instruction.Op0Kind switch
    {
        OpKind.NearBranch16 => instruction.NearBranch16,
        OpKind.NearBranch32 => instruction.NearBranch32,
        OpKind.NearBranch64 => instruction.NearBranch64,
        OpKind.FarBranch16 => instruction.FarBranch16,
        OpKind.FarBranch32 => instruction.FarBranch32,
        _ => throwOnUnsupported ? throw new ArgumentOutOfRangeException() : 0ul,
    };

    /// <summary>
    /// Feeds Iced with bytes read directly from process memory, starting at a raw pointer. After
    /// length bytes it returns -1, which the decoder reports as NoMoreBytes, so a length of 0 ends
    /// a scan before its first instruction.
    /// </summary>
    private sealed unsafe class MappedCodeReader : CodeReader
    {
        private byte* next;
        private int remaining;

        internal MappedCodeReader(nint start, int length)
        {
            next = (byte*)start;
            remaining = length;
        }

        public override int ReadByte()
        {
            if (remaining == 0)
            {
                return -1;
            }

            remaining--;
            return *next++;
        }
    }
}
