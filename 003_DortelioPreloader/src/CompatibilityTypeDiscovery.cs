/*
 * Scans a directory tree for DLLs and collects per-assembly results through a caller-supplied type
 * selector, with an optional on-disk cache keyed by file path and content hash. Find reads each
 * file into memory and reuses cached items when the hash still matches. Otherwise it opens the
 * file with Cecil and applies the assembly filter, then the selector to each top-level type.
 * Finally it rewrites the cache from this run's results. LoadCache and SaveCache share one binary
 * layout: an entry count, then per file its path, hash, item count and each item's own serialized
 * form. ResolveFailure searches loader directories for an assembly before handing over to a
 * fallback.
 */
using Mono.Cecil;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil.Cil;

namespace Dortelio.Preloader;

internal static class CompatibilityTypeDiscovery
{
    internal static Dictionary<string, List<T>> Find<T>(string directory, Func<TypeDefinition, string, T> selectType, Func<AssemblyDefinition, bool> acceptAssembly, string cacheName, ReaderParameters readerParameters, Func<bool> cacheEnabled) where T : ICacheable, new()
    {
        var results = new Dictionary<string, List<T>>();
        var hashCache = new Dictionary<string, string>();
        // Caching needs both a cache name and the flag. The flag is already checked here, so
        // LoadCache gets a constant true; it returns null when no cache file exists.
        var cacheAvailable = cacheName != null && cacheEnabled();
        var cache = cacheAvailable ? LoadCache<T>(cacheName, () => true) : null;

        // Every .dll below the directory is examined, subfolders included. Results are keyed by
        // full path, and that key must match the paths stored in the cache.
        var filesToLoad = Directory.GetFiles(Path.GetFullPath(directory), "*.dll", SearchOption.AllDirectories);
        for (var i = 0; i < filesToLoad.Length; i++)
        {
            var fileFullName = filesToLoad[i];

            try
            {
                // The whole file is read into memory so the same bytes can be hashed and then
                // parsed without keeping the file open.
                using var dllStream = new MemoryStream(File.ReadAllBytes(fileFullName));

                string sha256 = cacheAvailable ? Utility.HashStream(dllStream) : null;
                if (cacheAvailable)
                {
                    hashCache[fileFullName] = sha256;
                    // Rewinds to the start so Cecil parses the image from its first byte after
                    // hashing.
                    dllStream.Position = 0;
                }

                // A hit needs both the same path and the same hash, so a changed file falls
                // through and is examined again. With caching off, cache and sha256 are both null
                // and this never matches.
                if (cache != null && cache.TryGetValue(fileFullName, out var cachedAssembly) && sha256 == cachedAssembly.Hash)
                {
                    results[fileFullName] = cachedAssembly.CacheItems;
                    continue;
                }

                // The definition is disposed at the end of this iteration, so items returned by
                // selectType must not rely on it staying open.
                using var assembly = AssemblyDefinition.ReadAssembly(dllStream, readerParameters);
                Log(LogLevel.Debug, () => $"Examining '{fileFullName}'");

                // A rejected assembly still gets an empty entry, so it is saved with its hash and
                // skipped cheaply on the next run.
                if (acceptAssembly != null && !acceptAssembly(assembly))
                {
                    results[fileFullName] = new List<T>();
                    continue;
                }

                var currentResults = new List<T>();
                // The list is registered before it is filled, so a type that throws leaves the
                // items found so far in the results.
                results[fileFullName] = currentResults;

                foreach (var type in assembly.MainModule.Types)
                {
                    try
                    {
                        var item = selectType(type, fileFullName);

                        if (item != null)
                            currentResults.Add(item);
                    }
                    catch (Exception e)
                    {
                        // Dropping the hash keeps this partial result from being stored under the
                        // file's real hash.
                        hashCache.Remove(fileFullName);
                        Log(LogLevel.Error, () => $"Failed to examine type '{type.FullName}' in '{fileFullName}': {e}");
                    }
                }
            }
            catch (BadImageFormatException e)
            {
                // A file that is not a .NET image gets no results entry at all.
                hashCache.Remove(fileFullName);
                Log(LogLevel.Debug, () => $"Skipping loading {fileFullName} because it's not a valid .NET assembly. Full error: {e.Message}");
            }
            catch (Exception e)
            {
                hashCache.Remove(fileFullName);
                Log(LogLevel.Error, () => $"Failed to examine assembly '{fileFullName}': {e}");
            }
        }

        if (cacheAvailable)
        {
            // The cache file is rebuilt from this run's results alone, so entries for DLLs that
            // are gone are dropped.
            SaveCache(cacheName, results, hashCache, cacheEnabled);
        }

        return results;
    }

    /// <summary>
    /// Returns null when caching is off or no cache file exists. Otherwise it returns a map from
    /// file path to the stored hash and items.
    /// </summary>
    internal static Dictionary<string, CachedAssembly<T>> LoadCache<T>(string cacheName, Func<bool> cacheEnabled) where T : ICacheable, new()
    {
        if (!cacheEnabled())
            return null;

        var results = new Dictionary<string, CachedAssembly<T>>();

        try
        {
            var cachePath = System.IO.Path.Combine(Paths.CachePath, $"{cacheName}_typeloader.dat");

            if (!File.Exists(cachePath))
                return null;

            using (var stream = new BinaryReader(File.OpenRead(cachePath)))
            {
                int entryCount = stream.ReadInt32();
                // A negative count marks a damaged file. The exception lands in the catch below,
                // which logs a warning and returns whatever entries were read before the failure.
                if (entryCount < 0)
                    throw new InvalidDataException("Negative assembly count in type cache.");

                for (var i = 0; i < entryCount; i++)
                {
                    string fileName = stream.ReadString();
                    string fileHash = stream.ReadString();
                    int elementCount = stream.ReadInt32();
                    if (elementCount < 0)
                        throw new InvalidDataException("Negative item count in type cache.");
                    var cacheElements = new List<T>();

                    for (var j = 0; j < elementCount; j++)
                    {
                        // T needs a parameterless constructor so each item can be created empty
                        // and then fill itself from the reader, in the same order Save wrote it.
                        var value = new T();
                        value.Load(stream);
                        cacheElements.Add(value);
                    }

                    results[fileName] =
                        new CachedAssembly<T> { Hash = fileHash, CacheItems = cacheElements };
                }
            }
        }
        catch (Exception e)
        {
            Log(LogLevel.Warning, () => $"Failed to load cache \"{cacheName}\"; skipping loading cache. Reason: {e.Message}.");
        }

        return results;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and moves it over the cache only once that file is
    /// complete and closed. A write that fails partway therefore leaves the previous cache in
    /// place.
    /// </summary>
    internal static void SaveCache<T>(string cacheName, Dictionary<string, List<T>> entries, Dictionary<string, string> hashes, Func<bool> cacheEnabled) where T : ICacheable
    {
        if (!cacheEnabled())
            return;

        string temporaryPath = null;
        try
        {
            if (!Directory.Exists(Paths.CachePath))
                Directory.CreateDirectory(Paths.CachePath);

            var cachePath = System.IO.Path.Combine(Paths.CachePath, $"{cacheName}_typeloader.dat");
            // For cacheName plugins the target is plugins_typeloader.dat, and the temporary name
            // adds a dot, 32 hex digits and .tmp. CreateNew fails rather than reuse an existing
            // file.
            var backupPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var binaryStream = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after the file exists, so the cleanup below deletes only a file this
                // call created.
                temporaryPath = backupPath;
                using var stream = new BinaryWriter(binaryStream);
                stream.Write(entries.Count);

                foreach (var assemblyEntry in entries)
                {
                    stream.Write(assemblyEntry.Key);
                    // A file whose hash was removed or never computed is written with an empty
                    // hash string.
                    stream.Write(hashes.TryGetValue(assemblyEntry.Key, out var sha256) ? sha256 : "");

                    stream.Write(assemblyEntry.Value.Count);
                    foreach (var element in assemblyEntry.Value)
                    {
                        element.Save(stream);
                    }
                }
            }

            // The using block has already closed the file. The move overwrites any existing cache,
            // and clearing temporaryPath stops the finally block from trying to delete the moved
            // file.
            File.Move(temporaryPath, cachePath, true);
            temporaryPath = null;
        }
        catch (Exception e)
        {
            Log(LogLevel.Warning, () => $"Failed to save cache \"{cacheName}\"; skipping saving cache. Reason: {e.Message}.");
        }
        finally
        {
            if (temporaryPath != null)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, () => $"Failed to remove incomplete type cache '{temporaryPath}': {e.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Searches the loader, plugin, patcher-plugin and managed directories, then the additional
    /// ones, in that order; the first directory that yields a match wins. An unparseable name
    /// returns null without calling fallback, and if nothing matches, fallback decides the result.
    /// </summary>
    internal static AssemblyDefinition ResolveFailure(object sender, AssemblyNameReference reference, ReaderParameters readerParameters, IEnumerable<string> additionalDirectories, Func<object, AssemblyNameReference, AssemblyDefinition> fallback)
    {
        if (!Utility.TryParseAssemblyName(reference.FullName, out var requestedAssemblyName))
        {
            return null;
        }

        var defaultDirectories = new[] { Paths.BepInExAssemblyDirectory, Paths.PluginPath, Paths.PatcherPluginPath, Paths.ManagedPath };
        AssemblyDefinition resolvedAssembly = null;

        foreach (var directory in defaultDirectories.Concat(additionalDirectories))
        {
            if (!Directory.Exists(directory))
            {
                Log(LogLevel.Debug, () => "Unable to resolve cecil search directory '" + directory + "'");
                continue;
            }

            if (Utility.TryResolveDllAssembly(requestedAssemblyName, directory, readerParameters, out resolvedAssembly))
            {
                return resolvedAssembly;
            }
        }

        return fallback(sender, reference);
    }

    /// <summary>
    /// Builds and writes the message inside a try, so an exception from formatting or from the
    /// logger is swallowed and never interrupts scanning or cache work.
    /// </summary>
    private static void Log(LogLevel level, Func<string> message)
    {
        try
        {
            Logger.Log(level, message());
        }
        catch
        {
        }
    }
}
