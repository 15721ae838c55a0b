/*
 * Finds where IL2CPP methods call the metadata initializer by disassembling the native game binary
 * mapped at baseAddress. The constructor resolves the first candidate method that is present,
 * decodes its code up to the first call or near jump, and takes that target as the initializer. It
 * also converts the target to an RVA. Read decodes one method and, if that method calls the
 * initializer, returns two RVAs taken from its code, or (0, 0) when the pattern is not matched.
 * All decoding is limited to 1000 bytes and to the end of the file.
 */
using AsmResolver.DotNet;
using Iced.Intel;

namespace Dortelio.Preloader;

internal sealed class InteropMetadataScanner
{
    /// <summary>
    /// Tried in this order; the first entry whose assembly, type and method all resolve is used,
    /// and the rest are ignored.
    /// </summary>
    private static readonly (string Assembly, string Type, string Method)[] Candidates =
    [
        ("UnityEngine.CoreModule", "UnityEngine.Object", ".cctor"),
        ("mscorlib", "System.Exception", "get_Message"),
        ("mscorlib", "System.IntPtr", "Equals")
    ];

    private readonly IntPtr baseAddress;
    private readonly long fileLength;
    private readonly IntPtr metadataInitPointer;

    internal InteropMetadataScanner(InteropRewriteContext context, IntPtr baseAddress, long fileLength)
    {
        this.baseAddress = baseAddress;
        this.fileLength = fileLength;
        foreach (var candidate in Candidates)
        {
            var method = context.Assemblies
                .FirstOrDefault(value => value.OriginalAssembly.Name == candidate.Assembly)
                ?.TryGetTypeByName(candidate.Type)
                ?.OriginalType.Methods.FirstOrDefault(value => value.Name == candidate.Method);
            // A candidate that is not present is skipped. If none resolves, the constructor throws
            // ApplicationException.
            if (method == null) continue;

            var offset = InteropAttributeValues.ExtractOffset(method);
            metadataInitPointer = FindFirstTarget(offset) ??
                                  throw new InvalidOperationException("The metadata initialization candidate has no call or jump target.");
            // Converts a mapped address to an RVA using the candidate's own file-offset-to-RVA
            // delta. Example: base 0x10000000, target 0x10005200, method offset 0x4000 and RVA
            // 0x5000 give 0x5200 - 0x4000 + 0x5000 = 0x6200.
            MetadataInitRva = metadataInitPointer.ToInt64() - baseAddress.ToInt64() - offset + InteropAttributeValues.ExtractRva(method);
            // Zero is treated as an unresolved result rather than a valid RVA.
            if (MetadataInitRva == 0)
                throw new InvalidDataException("Metadata initialization discovery returned its unresolved RVA sentinel.");
            return;
        }
        throw new ApplicationException("Unable to find a method with metadata init reference");
    }

    internal long MetadataInitRva { get; }

    internal (long TypeStart, long RgctxStart) Read(InteropMethodContext method)
    {
        var decoder = DecoderAt(method.FileOffset);
        var initializerSeen = false;
        var rgctxLeaSeen = false;
        var rgctxFetchSeen = false;
        var movArgumentSeen = false;
        var rgctxStack = IntPtr.Zero;
        var typesStack = IntPtr.Zero;
        var rgctxStart = IntPtr.Zero;

        // Stops once all three markers are seen, when bytes run out, or at a return instruction.
        while (!initializerSeen || !rgctxLeaSeen || !rgctxFetchSeen)
        {
            decoder.Decode(out var instruction);
            if (decoder.LastError == DecoderError.NoMoreBytes || instruction.FlowControl == FlowControl.Return) break;

            if (!initializerSeen)
            {
                // An int3 before the initializer call means the method does not start with that
                // call, so nothing is read from it.
                if (instruction.Mnemonic == Mnemonic.Int3) return (0, 0);
                if (instruction.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch
                    && !instruction.IsJmpShort)
                {
                    var target = (nint)InteropXrefScanner.ExtractTarget(in instruction, true);
                    // The first call or near jump must target the initializer; any other target
                    // ends the scan with (0, 0).
                    if (target == IntPtr.Zero || target != metadataInitPointer) return (0, 0);
                    initializerSeen = true;
                }
            }

            if (!(rgctxLeaSeen && rgctxFetchSeen) && instruction.FlowControl != FlowControl.UnconditionalBranch)
            {
                // Hitting int or int1 sets both flags, which ends the loop; unless both addresses
                // were already captured, the final check then returns (0, 0).
                if (instruction.Mnemonic is Mnemonic.Int or Mnemonic.Int1)
                {
                    rgctxLeaSeen = true;
                    rgctxFetchSeen = true;
                    continue;
                }

                if (instruction.Mnemonic == Mnemonic.Call
                    && (nint)InteropXrefScanner.ExtractTarget(in instruction, false) == metadataInitPointer)
                {
                    // Only the first initializer call fixes typesStack, to whatever ECX load was
                    // seen last before it.
                    if (!rgctxLeaSeen)
                    {
                        typesStack = rgctxStack;
                        rgctxLeaSeen = true;
                    }
                    movArgumentSeen = true;
                }

                // Until that first call, each 32-bit IP-relative load into ECX overwrites
                // rgctxStack, so only the latest one counts.
                if (!rgctxLeaSeen && instruction.Mnemonic == Mnemonic.Mov
                    && instruction is { Op0Kind: OpKind.Register, Op0Register: Register.ECX,
                        Op1Kind: OpKind.Memory, IsIPRelativeMemoryOperand: true }
                    && instruction.MemorySize is MemorySize.UInt32 or MemorySize.Int32)
                    rgctxStack = (nint)instruction.IPRelativeMemoryAddress;

                // After an initializer call, the first byte-sized store to memory supplies
                // rgctxStart, and later stores are ignored.
                if (!rgctxFetchSeen && movArgumentSeen && instruction.Mnemonic == Mnemonic.Mov
                    && instruction.Op0Kind == OpKind.Memory
                    && instruction.MemorySize is MemorySize.Int8 or MemorySize.UInt8)
                {
                    rgctxStart = (nint)instruction.IPRelativeMemoryAddress;
                    rgctxFetchSeen = true;
                }
            }
        }

        // Both addresses must be non-zero; a partial match returns (0, 0).
        if (!initializerSeen || typesStack == IntPtr.Zero || rgctxStart == IntPtr.Zero)
            return (0, 0);

        // Uses the same offset-to-RVA conversion as the constructor, but with this method's file
        // offset and RVA.
        return (rgctxStart.ToInt64() - baseAddress.ToInt64() - method.FileOffset + method.Rva,
            typesStack.ToInt64() - baseAddress.ToInt64() - method.FileOffset + method.Rva);
    }

    private Decoder DecoderAt(long offset)
    {
        // Rejects offsets outside the mapped file before any pointer arithmetic is done.
        if (offset < 0 || offset >= fileLength)
            throw new InvalidDataException("A metadata scan offset is outside the native assembly: " + offset);
        return InteropXrefScanner.CreateDecoder(baseAddress + (nint)offset, (int)Math.Min(1000, fileLength - offset));
    }

    /// <summary>
    /// Returns null if the end of the bytes, an int3 or a return comes before any call or near
    /// jump; short jumps are passed over.
    /// </summary>
    private IntPtr? FindFirstTarget(long offset)
    {
        var decoder = DecoderAt(offset);
        Instruction instruction;
        while (true)
        {
            decoder.Decode(out instruction);
            if (decoder.LastError == DecoderError.NoMoreBytes || instruction.Mnemonic == Mnemonic.Int3
                || instruction.FlowControl == FlowControl.Return) return null;
            if (instruction.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch
                && !instruction.IsJmpShort) break;
        }
        return (nint)InteropXrefScanner.ExtractTarget(in instruction, true);
    }
}
