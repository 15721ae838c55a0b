/*
 * Checks a folder of generated interop wrappers and returns the sorted names of everything it
 * verified. The xref cache is read first for its record count, and each DLL is then inspected in
 * parallel against that count. The per-assembly method counts gathered in that pass bound the
 * method tokens checked in the address map. Any failure surfaces as an exception, not as a result.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Il2CppInterop.Common.Maps;

namespace Dortelio.Preloader;

internal static class InteropOutputValidator
{
    private const string XrefCacheFileName = "MethodXrefScanCache.db";
    private const string AddressMapFileName = "MethodAddressToToken.db";

    internal static string[] Validate(string directory)
    {
        var methodsByAssembly = new Dictionary<string, int>(StringComparer.Ordinal);
        var files = Directory.GetFiles(directory, "*.dll");
        // Runs before the assemblies because each assembly check needs the cache's record count.
        long xrefRecordCount =
            ValidateXrefCache(Path.Combine(directory, XrefCacheFileName));

        // Each worker writes only its own slot, so the arrays need no locking and results stay in
        // file order.
        var results = new (string Name, int Methods)[files.Length];
        var failures = new ExceptionDispatchInfo[files.Length];
        Parallel.For(
            0,
            files.Length,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) },
            i =>
            {
                try
                {
                    results[i] = ValidateAssembly(files[i], xrefRecordCount);
                }
                catch (Exception exception)
                {
                    failures[i] = ExceptionDispatchInfo.Capture(exception);
                }
            });
        // Rethrows the first failure in file order with its original stack trace. Add also throws
        // if two DLLs share one full assembly name.
        for (var i = 0; i < files.Length; i++)
        {
            failures[i]?.Throw();
            methodsByAssembly.Add(results[i].Name, results[i].Methods);
        }
        // Checked after the per-file pass, with case-sensitive file names.
        foreach (var required in new[] { "Il2Cppmscorlib.dll", "UnityEngine.CoreModule.dll" })
        {
            if (!files.Any(path => string.Equals(Path.GetFileName(path), required, StringComparison.Ordinal)))
            {
                throw new FileNotFoundException("Required interop wrapper is missing: " + required,
                    Path.Combine(directory, required));
            }
        }

        ValidateAddressMap(Path.Combine(directory, AddressMapFileName), methodsByAssembly);
        // Both database files are listed with the DLLs, sorted ordinally.
        return files.Select(Path.GetFileName)
            .Concat(new[] { AddressMapFileName,
                XrefCacheFileName })
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
    }

    private static (string Name, int Methods) ValidateAssembly(string file, long xrefRecordCount)
    {
        using var stream = File.OpenRead(file);
        using var peReader = new PEReader(stream);
        if (!peReader.HasMetadata)
        {
            throw new InvalidDataException("Interop output has no managed metadata: " + file);
        }
        var reader = peReader.GetMetadataReader();
        if (!reader.IsAssembly)
        {
            throw new InvalidDataException("Interop output is not an assembly: " + file);
        }
        var identity = reader.GetAssemblyDefinition().GetAssemblyName();
        // The assembly name must match the file name exactly, case included.
        if (!string.Equals(identity.Name, Path.GetFileNameWithoutExtension(file), StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unexpected interop assembly identity: " + file);
        }
        foreach (var referenceHandle in reader.AssemblyReferences)
        {
            var reference = reader.GetAssemblyReference(referenceHandle);
            // Compares in place against the metadata string heap without building a string.
            if (reader.StringComparer.Equals(
                    reference.Name, "OpenACAI.Endnight.Loader.Preloader"))
            {
                throw new InvalidDataException(
                    "Interop output references the retired preloader and must be regenerated: " + file);
            }
        }
        InteropXrefAttributeValidator.Validate(reader, xrefRecordCount, file);
        // Keyed by full name, the MethodDef row count later caps the row ids allowed in the
        // address map.
        return (identity.FullName,
            reader.GetTableRowCount(TableIndex.MethodDef));
    }

    private static void ValidateAddressMap(string path, Dictionary<string, int> methodsByAssembly)
    {
        const int magic = 0x4D544D55;
        const uint methodMetadataFlag = 0x06000000;
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        var stream = reader.BaseStream;
        // The header is the magic, version 1, the assembly count, the address count and the offset
        // where the address table starts.
        if (reader.ReadInt32() != magic || reader.ReadInt32() != 1)
        {
            throw new InvalidDataException("Unsupported method address database: " + path);
        }
        int assemblies = reader.ReadInt32();
        int addresses = reader.ReadInt32();
        int tableOffset = reader.ReadInt32();
        // Each address takes 16 bytes across the two later passes: 8 for the address, plus 4 for
        // the token and 4 for the module. So 10 addresses at offset 200 need a file of exactly 360
        // bytes.
        if (assemblies < 1 || assemblies > methodsByAssembly.Count ||
            addresses < 1 || addresses > 0x0FFFFFFF ||
            tableOffset < stream.Position ||
            tableOffset + 16L * addresses != stream.Length)
        {
            throw new InvalidDataException("Invalid method address database bounds: " + path);
        }
        // modules[i] receives the method count of the i-th listed assembly and is indexed by the
        // module field of each token row.
        var modules = new int[assemblies];
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < assemblies; i++)
        {
            string name;
            try
            {
                // BinaryReader reads each name after a 7-bit encoded length, and a malformed
                // prefix raises FormatException.
                name = reader.ReadString();
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException(
                    "Invalid assembly name encoding in method address database: " + path,
                    exception);
            }
            // A name may not run past the table start, repeat, or name an assembly absent from the
            // DLL set.
            if (stream.Position > tableOffset || !names.Add(name) ||
                !methodsByAssembly.TryGetValue(name, out modules[i]))
            {
                throw new InvalidDataException(
                    "The method address database does not match its generated assemblies: " + name);
            }
        }
        // With names unique and at most one per DLL, matching the count means every DLL is listed
        // once.
        if (stream.Position != tableOffset || names.Count != methodsByAssembly.Count)
        {
            throw new InvalidDataException("The generated DLL set and method address database disagree.");
        }
        // Starting at long.MinValue accepts any first address, and equal neighbours pass, so only
        // non-decreasing order is required.
        long previousAddress = long.MinValue;
        for (int i = 0; i < addresses; i++)
        {
            long address = reader.ReadInt64();
            if (address < previousAddress)
            {
                throw new InvalidDataException(
                    "Method addresses are not sorted in interop database: " + path);
            }
            previousAddress = address;
        }
        // Token rows follow all the addresses, one per address, each holding an int32 token and an
        // int32 module index.
        for (int i = 0; i < addresses; i++)
        {
            long token = reader.ReadInt32();
            int module = reader.ReadInt32();
            // The low 24 bits are the row id. For example, token 0x06000005 in a module with 4
            // methods fails because rid 5 exceeds 4, and rid 0 is never valid.
            int rid = (int)(token & 0x00FFFFFF);
            if (module < 0 || module >= modules.Length ||
                (token & 0xFF000000) != methodMetadataFlag || rid == 0 || rid > modules[module])
            {
                throw new InvalidDataException("Invalid method token in interop database: " + path);
            }
        }
    }

    private static long ValidateXrefCache(string path)
    {
        const int xrefMagic = 0x43584D55;
        const int xrefVersion = 1;
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        // These are the unmanaged sizes of the cache structs, so the file must hold one header
        // plus whole records.
        int headerSize = Marshal.SizeOf<MethodXrefScanCache.FileHeader>();
        int recordSize = Marshal.SizeOf<MethodXrefScanCache.MethodData>();
        if (reader.BaseStream.Length < headerSize ||
            (reader.BaseStream.Length - headerSize) % recordSize != 0 ||
            reader.ReadInt32() != xrefMagic ||
            reader.ReadInt32() != xrefVersion)
        {
            throw new InvalidDataException("Invalid interop xref database: " + path);
        }
        // Record count, passed to each assembly's xref attribute check.
        return (reader.BaseStream.Length - headerSize) / recordSize;
    }
}
