namespace Dortelio.Bootstrap;

/// <summary>
/// Dortelio's folders under the game root, by the loader's rules: a folder is used under
/// &lt;game&gt;/Dortelio when it exists there, else under the legacy &lt;game&gt;/OpenACAI when it
/// exists there, else under Dortelio. Migration moves legacy folders to Dortelio.
/// </summary>
internal static class RootLayout
{
    internal const string RootDirectoryName = "Dortelio";
    internal const string LegacyRootDirectoryName = "OpenACAI";
    internal const string RuntimeDirectoryName = "Runtime";

    internal static string RuntimeDirectory(string gameRoot) => Resolve(gameRoot, RuntimeDirectoryName);

    /// <summary>
    /// Moves every entry of the legacy root whose Dortelio counterpart does not exist yet. An entry
    /// already present under Dortelio is skipped, and so is the one holding the running bootstrap,
    /// because the native host starts it from there. A legacy root left empty is removed. A
    /// failed move is counted and traced, and the rest go on.
    /// </summary>
    internal static MigrationResult Migrate(string gameRoot, Action<string> trace)
    {
        var result = new MigrationResult();
        string legacyRoot = Path.Combine(gameRoot, LegacyRootDirectoryName);
        if (!Directory.Exists(legacyRoot))
            return result;

        string root = Path.Combine(gameRoot, RootDirectoryName);
        Directory.CreateDirectory(root);
        string bootstrapPath = typeof(RootLayout).Assembly.Location;
        foreach (string entry in Directory.EnumerateFileSystemEntries(legacyRoot).ToArray())
        {
            string target = Path.Combine(root, Path.GetFileName(entry));
            if (Directory.Exists(target) || File.Exists(target) || (bootstrapPath.Length > 0 && IsUnder(bootstrapPath, entry)))
            {
                result.Skipped++;
                trace?.Invoke("Dortelio folder migration kept " + entry + " in place.");
                continue;
            }

            try
            {
                if (Directory.Exists(entry)) Directory.Move(entry, target);
                else File.Move(entry, target);
                result.Moved++;
                trace?.Invoke("Dortelio folder migration moved " + entry + " to " + target + ".");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Failed++;
                trace?.Invoke("Dortelio folder migration could not move " + entry + ": " + ex.Message);
            }
        }

        if (!Directory.EnumerateFileSystemEntries(legacyRoot).Any())
            Directory.Delete(legacyRoot);
        return result;
    }

    private static string Resolve(string gameRoot, string name)
    {
        string dortelio = Path.Combine(gameRoot, RootDirectoryName, name);
        if (Directory.Exists(dortelio))
            return dortelio;
        string legacy = Path.Combine(gameRoot, LegacyRootDirectoryName, name);
        return Directory.Exists(legacy) ? legacy : dortelio;
    }

    private static bool IsUnder(string path, string directory)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string value = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return string.Equals(value, root, StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts of one migration pass, written into the bootstrap state file.
    /// </summary>
    internal sealed class MigrationResult
    {
        public int Moved { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
    }
}
