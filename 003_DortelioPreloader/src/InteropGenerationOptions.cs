using System.IO.Compression;
using System.Text.RegularExpressions;
using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// Inputs of one interop generation run, filled by InteropConversion.Generate.
/// </summary>
internal sealed class InteropGenerationOptions
{
    /// <summary>Null when method xrefs are not scanned.</summary>
    internal string? GameAssemblyPath { get; set; }

    /// <summary>The dummy assemblies made from GameAssembly and its metadata.</summary>
    internal List<AssemblyDefinition> Source { get; set; } = new();

    internal string OutputDir { get; set; } = "";

    internal string? RestorationReportPath { get; set; }

    internal string? InputHash { get; set; }

    internal string? UnityVersion { get; set; }

    /// <summary>Null when no unstripped Unity libraries are available.</summary>
    internal string? UnityBaseLibsDir { get; set; }

    internal Regex? ObfuscatedNamesRegex { get; set; }

    internal int TypeDeobfuscationCharsPerUniquifier { get; set; } = 2;

    internal int TypeDeobfuscationMaxUniquifiers { get; set; } = 10;

    /// <summary>Obfuscated name to readable name.</summary>
    internal Dictionary<string, string> RenameMap { get; } = new();

    /// <summary>
    /// Reads "obfuscated;readable" lines from a gzip-compressed CSV; blank lines, lines starting
    /// with '#' and lines without a separator are skipped.
    /// </summary>
    internal void ReadRenameMap(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new StreamReader(new GZipStream(file, CompressionMode.Decompress));
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            var parts = line.Split(';');
            if (parts.Length >= 2)
                RenameMap[parts[0]] = parts[1];
        }
    }
}
