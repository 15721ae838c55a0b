// Stand-in for BepInEx.Core (BepInEx.Utility): only the members Dortelio calls.
using System.Reflection;
using System.Security.Cryptography;
using Mono.Cecil;

namespace BepInEx;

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

    /// <summary>Orders nodes so that each follows its dependencies; a cycle throws.</summary>
    public static IEnumerable<TNode> TopologicalSort<TNode>(IEnumerable<TNode> nodes, Func<TNode, IEnumerable<TNode>> dependencySelector)
    {
        var sorted = new List<TNode>();
        var visited = new HashSet<TNode>();
        var visiting = new HashSet<TNode>();

        void Visit(TNode node, Stack<TNode> path)
        {
            if (visited.Contains(node))
                return;
            if (!visiting.Add(node))
                throw new Exception("Cyclic dependency: " + string.Join(" -> ", path.Reverse().Append(node)));
            path.Push(node);
            foreach (var dependency in dependencySelector(node))
                Visit(dependency, path);
            path.Pop();
            visiting.Remove(node);
            visited.Add(node);
            sorted.Add(node);
        }

        foreach (var node in nodes)
            Visit(node, new Stack<TNode>());
        return sorted;
    }

    /// <summary>The SHA-256 of the stream's contents as lower-case hex.</summary>
    public static string HashStream(Stream stream)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(stream));
    }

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

    /// <summary>Reads "&lt;name&gt;.dll" (or .exe) of the assembly from the folder tree, if there is one.</summary>
    public static bool TryResolveDllAssembly(AssemblyName assemblyName, string directory, ReaderParameters readerParameters,
        out AssemblyDefinition? assembly)
    {
        assembly = null;
        if (!Directory.Exists(directory))
            return false;
        foreach (var folder in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).Prepend(directory))
        foreach (var extension in new[] { ".dll", ".exe" })
        {
            var path = Path.Combine(folder, assemblyName.Name + extension);
            if (!File.Exists(path))
                continue;
            try
            {
                assembly = AssemblyDefinition.ReadAssembly(path, readerParameters);
                return true;
            }
            catch (BadImageFormatException)
            {
            }
        }
        return false;
    }

    /// <summary>True when the type derives from the base type (by full name) somewhere up its chain.</summary>
    public static bool IsSubtypeOf(this TypeDefinition self, Type baseType)
    {
        for (TypeReference? current = self; current != null; current = current.Resolve()?.BaseType)
            if (current.FullName == baseType.FullName)
                return true;
        return false;
    }

    /// <summary>The value after "name" on the command line ("name value"), or null.</summary>
    public static string? GetCommandLineArgValue(string arg)
    {
        var args = Environment.GetCommandLineArgs();
        for (var index = 1; index < args.Length - 1; index++)
            if (string.Equals(args[index], arg, StringComparison.OrdinalIgnoreCase))
                return args[index + 1];
        return null;
    }
}
