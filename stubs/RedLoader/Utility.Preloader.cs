// Stand-in for RedLoader (RedLoader.Utility): the file, hash and Cecil helpers of the preloader's RedLoader twins.
using System.Reflection;
using System.Security.Cryptography;
using Mono.Cecil;

namespace RedLoader;

public static partial class Utility
{
    /// <summary>Files matching the pattern under the folders, the first of each file name only.</summary>
    public static IEnumerable<string> GetUniqueFilesInDirectories(IEnumerable<string> directories, string pattern = "*")
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories.Where(Directory.Exists))
        foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories))
            if (seen.Add(Path.GetFileName(file)))
                yield return file;
    }

    /// <summary>The SHA-256 of the stream's contents as lower-case hex.</summary>
    public static string HashStream(Stream stream) => Convert.ToHexStringLower(SHA256.HashData(stream));

    public static bool TryParseAssemblyName(string fullName, out AssemblyName? assemblyName)
    {
        try
        {
            assemblyName = new AssemblyName(fullName);
            return true;
        }
        catch (Exception exception) when (exception is FileLoadException or ArgumentException)
        {
            assemblyName = null;
            return false;
        }
    }

    /// <summary>Reads "&lt;name&gt;.dll" of the assembly from the folder, if it is there.</summary>
    public static bool TryResolveDllAssembly(AssemblyName assemblyName, string directory, ReaderParameters readerParameters,
        out AssemblyDefinition? assembly)
    {
        var path = Path.Combine(directory, assemblyName.Name + ".dll");
        assembly = File.Exists(path) ? AssemblyDefinition.ReadAssembly(path, readerParameters) : null;
        return assembly != null;
    }

    /// <summary>Whether the type derives from the given type, walking the Cecil base type chain.</summary>
    public static bool IsSubtypeOf(TypeDefinition self, Type type)
    {
        for (var current = self; current != null; current = current.BaseType?.Resolve())
            if (current.FullName == type.FullName)
                return true;
        return false;
    }
}
