/*
 * Installs a set of Unity base library DLLs from a zip archive into a target directory. The
 * archive is taken from that directory if it is already there, otherwise downloaded over HTTP or
 * HTTPS with size and idle-time limits. EnsureAvailable unpacks and checks the archive in the
 * staging path of a StagedDirectory, merges the directory's existing non-DLL content into it, and
 * then calls Promote. Throughout, paths are checked so that no ancestor up to a chosen boundary,
 * and no archive or copied entry, is a reparse point. InteropTranslationFailure is an independent
 * record whose constructor turns null strings into empty ones.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace Dortelio.Preloader;

internal sealed class InteropTranslationFailure
{
    /// <summary>
    /// Offset stays nullable, while the four string values are stored as empty strings when null is
    /// passed.
    /// </summary>
    internal InteropTranslationFailure(
        string? reason,
        string? detail,
        int? offset,
        string? opCode,
        string? operand)
    {
        Reason = reason ?? string.Empty;
        Detail = detail ?? string.Empty;
        Offset = offset;
        OpCode = opCode ?? string.Empty;
        Operand = operand ?? string.Empty;
    }

    public string Reason { get; }

    public string Detail { get; }

    public int? Offset { get; }

    public string OpCode { get; }

    public string Operand { get; }
}

internal static class UnityBaseLibraries
{
    /// <summary>
    /// That is 536,870,912 bytes, applied both to the declared Content-Length and to the bytes
    /// actually streamed.
    /// </summary>
    private const long MaxArchiveBytes = 512L * 1024 * 1024;
    /// <summary>
    /// The total of the uncompressed entry lengths the zip reports, checked before anything is
    /// written.
    /// </summary>
    private const long MaxExtractedBytes = 2L * 1024 * 1024 * 1024;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(100);

    /// <summary>
    /// Does nothing for a null or empty source. The archive name is the last segment of the URL
    /// path for HTTP/HTTPS sources and otherwise the file name of source, so a source whose path
    /// ends in /libs/base.zip looks for base.zip.
    /// </summary>
    internal static void EnsureAvailable(string directory, string? source, ManualLogSource log)
    {
        if (string.IsNullOrEmpty(source))
        {
            return;
        }

        string fullDirectory = Path.GetFullPath(directory);
        RejectReparsePointAncestors(fullDirectory);
        bool remote = Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) &&
                      (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        string archiveName = Path.GetFileName(remote ? uri!.AbsolutePath : source);
        if (string.IsNullOrEmpty(archiveName) || archiveName == "." || archiveName == ".." ||
            archiveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("Unity base libraries source must specify a valid archive filename.", nameof(source));
        }

        string? temporaryArchive = null;
        try
        {
            using StagedDirectory transaction = new(fullDirectory);
            string archivePath = Path.Combine(transaction.StagingPath, archiveName);
            string sourcePath = Path.Combine(fullDirectory, archiveName);
            // An archive with that name already in the target directory is used instead of
            // downloading, even when source is a URL.
            if (File.Exists(sourcePath))
            {
                RejectReparsePointAncestors(sourcePath);
                File.Copy(sourcePath, archivePath, overwrite: false);
                sourcePath = archivePath;
            }
            else
            {
                if (!remote) throw new ArgumentException($"Unity base libraries source \"{source}\" is not a valid HTTP/HTTPS URL and its archive does not exist locally. Place the archive in \"{fullDirectory}\" for offline use.", nameof(source));
                InteropGenerationDiagnostics.Log(LogLevel.Message, "Downloading unity base libraries from " + source, null, log);
                // The Guid makes the name unique, and CreateNew makes opening fail rather than
                // reuse an existing file.
                string downloadPath = Path.Combine(Path.GetTempPath(), "solmerel-unity-" + Guid.NewGuid().ToString("N") + ".zip");
                RejectReparsePointAncestors(Path.GetDirectoryName(downloadPath)!);
                using FileStream download = new(downloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // Set only after the file is created, so the finally block deletes only a file
                // that this call made.
                temporaryArchive = downloadPath;
                Download(uri!, download);
                sourcePath = temporaryArchive;
            }

            InteropGenerationDiagnostics.Log(LogLevel.Message, "Extracting unity base libraries from " + sourcePath, null, log);
            RejectReparsePointAncestors(sourcePath);
            ExtractArchive(sourcePath, transaction.StagingPath, archiveName);
            // Validation runs before existing content is merged, so any failure leaves the target
            // directory unpromoted.
            ValidateAssemblies(transaction.StagingPath);
            if (Directory.Exists(fullDirectory)) CopyExistingDirectory(fullDirectory, transaction.StagingPath, isRoot: true);
            // Keeps a copy of the download beside the libraries, so the next call finds it locally
            // and does not download again.
            if (temporaryArchive != null) File.Copy(temporaryArchive, archivePath, overwrite: false);
            // Rechecks the ancestor chain just before promotion instead of relying on the check
            // made before the download and extraction.
            RejectReparsePointAncestors(fullDirectory);
            transaction.Promote();
            transaction.DeleteBackup();
        }
        finally
        {
            if (temporaryArchive != null)
            {
                // A failed delete is only logged, so it does not replace an exception already
                // leaving the try block.
                try { RejectReparsePointAncestors(temporaryArchive); File.Delete(temporaryArchive); }
                catch (Exception exception) { InteropGenerationDiagnostics.Log(LogLevel.Warning, "Could not remove owned unity base libraries download: " + temporaryArchive, exception, log); }
            }
        }
    }

    /// <summary>
    /// The client timeout is disabled, so the token sets every time limit. Its first 100 seconds
    /// cover the headers and opening the stream. CancelAfter then restarts the timer before each
    /// read, which makes 100 seconds the longest wait for any single read, not for the whole
    /// download.
    /// </summary>
    private static void Download(Uri uri, Stream output)
    {
        using HttpClient client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        using CancellationTokenSource response = new(ReadTimeout);
        using HttpResponseMessage http = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, response.Token).GetAwaiter().GetResult();
        http.EnsureSuccessStatusCode();
        // A missing Content-Length counts as 0, so only the running total below can reject such a
        // response.
        if ((http.Content.Headers.ContentLength ?? 0) > MaxArchiveBytes) throw new InvalidDataException($"Unity base libraries archive is larger than {MaxArchiveBytes} bytes: {uri}");
        using Stream input = http.Content.ReadAsStreamAsync(response.Token).GetAwaiter().GetResult();
        byte[] buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            response.CancelAfter(ReadTimeout);
            int read = input.ReadAsync(buffer, response.Token).AsTask().GetAwaiter().GetResult();
            if (read == 0) return;
            total += read;
            if (total > MaxArchiveBytes) throw new InvalidDataException($"Unity base libraries archive is larger than {MaxArchiveBytes} bytes: {uri}");
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// At the root, top-level DLLs are skipped so that only the extracted assemblies remain. Other
    /// files and subdirectories are merged without overwriting, so an entry extracted under the
    /// same name wins.
    /// </summary>
    private static void CopyExistingDirectory(string source, string destination, bool isRoot)
    {
        foreach (string entry in Directory.EnumerateFileSystemEntries(source))
        {
            FileAttributes attributes = File.GetAttributes(entry);
            RejectReparsePoint(entry, attributes);
            string destinationEntry = Path.Combine(destination, Path.GetFileName(entry));
            if ((attributes & FileAttributes.Directory) != 0)
            {
                // A file at that name blocks the subdirectory. An existing extracted directory is
                // merged into by the recursion, since CreateDirectory accepts it.
                if (!File.Exists(destinationEntry))
                {
                    Directory.CreateDirectory(destinationEntry);
                    CopyExistingDirectory(entry, destinationEntry, isRoot: false);
                }
            }
            else if (!isRoot || !IsDll(entry))
            {
                if (!File.Exists(destinationEntry) && !Directory.Exists(destinationEntry)) File.Copy(entry, destinationEntry, overwrite: false);
            }
        }
    }

    /// <summary>
    /// All entries are checked before any extraction, so a rejected archive writes nothing.
    /// </summary>
    private static void ExtractArchive(string archivePath, string destination, string archiveName)
    {
        using FileStream stream = File.OpenRead(archivePath);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        string cachePath = Path.Combine(destination, archiveName);
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            total += entry.Length;
            if (total > MaxExtractedBytes) throw new InvalidDataException($"Unity base libraries archive expands to more than {MaxExtractedBytes} bytes.");
            // The high 16 bits hold a Unix mode, where 0xA000 is the symbolic-link file type. Bit
            // 0x400 of the low bits is the DOS/Windows reparse-point attribute.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Unity base libraries archive contains a symbolic link or reparse-point entry: " + entry.FullName);
            string path = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // The archive name is reserved in the staging directory for the cached copy. A local
            // archive has already been copied there, and a downloaded one is copied there after
            // extraction.
            if (string.Equals(path, cachePath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unity base libraries archive contains its own cache filename: " + entry.FullName);
        }
        ZipFileExtensions.ExtractToDirectory(archive, destination);
    }

    /// <summary>
    /// Only top-level .dll files are counted. Each must yield an assembly name, so a native or
    /// corrupt DLL aborts the install, and at least one must be present.
    /// </summary>
    private static void ValidateAssemblies(string directory)
    {
        int assemblies = 0;
        foreach (string dll in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
        {
            if (!IsDll(dll)) continue;
            try { AssemblyName.GetAssemblyName(dll); }
            catch (Exception exception) { throw new InvalidDataException("Extracted unity base library is not a readable managed assembly: " + dll, exception); }
            assemblies++;
        }
        if (assemblies == 0) throw new InvalidDataException("Unity base libraries archive contains no top-level DLL assemblies.");
    }

    private static bool IsDll(string path)
    {
        return string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing components are skipped, for example a target directory that does not exist yet, so
    /// only existing paths are tested.
    /// </summary>
    private static void RejectReparsePointAncestors(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string boundary = TrustedAncestor(fullPath);
        // Walks from the path itself up through its parents, stopping before the boundary, which
        // is not itself checked.
        for (string? current = fullPath; current != null && !SamePath(current, boundary); current = Path.GetDirectoryName(current))
        {
            try { RejectReparsePoint(current, File.GetAttributes(current)); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Given a game root of C:\Game and a path C:\Game\BepInEx\libs, returns C:\Game, so only libs
    /// and BepInEx are examined. A path under neither root falls back to its volume root, so nearly
    /// the whole chain is examined.
    /// </summary>
    private static string TrustedAncestor(string path)
    {
        foreach (string? candidate in new[] { Paths.GameRootPath, Path.GetTempPath() })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            if (SamePath(path, root) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return root;
        }
        return Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path) ?? "");
    }

    private static bool SamePath(string left, string right)
    {
        // Only the left side is trimmed here, because callers pass a right side that is already
        // trimmed.
        return string.Equals(Path.TrimEndingDirectorySeparator(left), right, StringComparison.OrdinalIgnoreCase);
    }

    private static void RejectReparsePoint(string path, FileAttributes attributes)
    {
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Unity base libraries cannot use reparse-point entry: " + path);
    }
}
